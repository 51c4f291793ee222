/*
 * Adds the stack-changing calls to the read-only IScreenInfo. Every generic member accepts only
 * class types that implement IGuiScreen.
 */
using System;

namespace SytaRen.Screen.Controller
{
    /// <summary>
    /// Changes to the screen stack.
    /// </summary>
    public interface IScreenController : IScreenInfo
    {
        IGuiScreen PopScreen(bool refreshPrevious = true);

        /// <summary>
        /// Unless given, reset and refresh are true and no beforeShow callback is passed.
        /// </summary>
        T SecureScreen<T>(bool reset = true, bool refresh = true, Action<T> beforeShow = null) where T : class, IGuiScreen;

        T PushScreen<T>(bool reset = true, bool refresh = true, Action<T> beforeShow = null) where T : class, IGuiScreen;

        IGuiScreen ResetScreenStack();

        /// <summary>
        /// By default popLast, pushIfNotFound and refresh are all true.
        /// </summary>
        T ResetScreenStackTo<T>(bool popLast = true, bool pushIfNotFound = true, bool refresh = true) where T : class, IGuiScreen;

        void DismissScreen<T>() where T : class, IGuiScreen;
    }
}
