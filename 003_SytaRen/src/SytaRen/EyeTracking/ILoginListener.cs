using SytaRen.TransferModel.User;

namespace SytaRen.EyeTracking
{
    /// <summary>
    /// An eye tracker that is told when a user has logged in.
    /// </summary>
    public interface ILoginListener
    {
        void OnUserLoggedIn(User user);
    }
}
