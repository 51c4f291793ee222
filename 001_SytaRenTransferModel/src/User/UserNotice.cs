/*
 * Notice kinds shown to users; Unknown is zero, the default value.
 */
using SytaRen.TransferModel.Enum;
using Newtonsoft.Json;

namespace SytaRen.TransferModel.User
{
    public enum UserNotice
    {
        Unknown,
        Warning,
        Information,
        ChangePassword
    }
}
