/*
 * Keys that identify consent options; InformedRights is zero and DevAndSharing is one.
 */
namespace SytaRen.TransferModel.Enum
{
    public enum ConsentOptionKey
    {
        InformedRights,
        DevAndSharing,
    }
}
