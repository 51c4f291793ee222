/*
 * Outcome states for session processing; Unknown is zero, the default value.
 */
namespace SytaRen.TransferModel.Enum
{
    public enum SessionProcessed
    {
        Unknown,
        Success,
        Failure,
        Ongoing,
        Manually
    }
}
