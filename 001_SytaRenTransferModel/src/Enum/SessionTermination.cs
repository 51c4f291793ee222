/*
 * Reasons a session ended; Unknown is zero, so unset fields read Unknown.
 */
namespace SytaRen.TransferModel.Enum
{
    public enum SessionTermination
    {
        Unknown,
        Manually,
        EndOfBook,
        Time,
        BookLimit,
        Abort,
        HelpRequest
    }
}
