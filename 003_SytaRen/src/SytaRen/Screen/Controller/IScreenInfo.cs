namespace SytaRen.Screen.Controller
{
    /// <summary>
    /// Read access to the screen stack.
    /// </summary>
    public interface IScreenInfo
    {
        IGuiScreen GetCurrentScreen();

        IGuiScreen GetPreviousScreen();

        T GetTopScreen<T>() where T : class, IGuiScreen;
    }
}
