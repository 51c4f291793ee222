/*
 * Sharing scopes, from Private at zero to Public at two.
 */
namespace SytaRen.TransferModel.User
{
    public enum SharingLevel
    {
        Private, Institution, Public
    }
}
