using SytaRen.TransferModel.Meta;

namespace SytaRen.Screen
{
    /// <summary>
    /// Short messages to the user.
    /// </summary>
    public interface IToast
    {
        void Show(string message, bool sticky = false);

        void ShowError(RequestError.ErrorType err);
    }
}
