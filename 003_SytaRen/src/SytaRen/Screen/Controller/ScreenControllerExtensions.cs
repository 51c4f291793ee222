/*
 * Adds convenience overloads on IScreenController that pass one or two arguments to a screen's
 * Initialize and, for GuiTabScreen types, select a tab after the push. Each argument overload
 * wraps the caller's beforeShow so Initialize runs first, followed by the caller's callback. The
 * combined callback is then handed to the plain PushScreen, SecureScreen or PushTabScreen call.
 */
using System;

namespace SytaRen.Screen.Controller
{
    public static class ScreenControllerExtensions
    {
        public static T PushTabScreen<T>(this IScreenController controller, bool reset = true, bool refresh = true, Action<T> beforeShow = null, int targetTabIndex = 0) where T : GuiTabScreen
        {
            T screen = controller.PushScreen<T>(reset, refresh, beforeShow);

            // The tab is set on the returned instance right away; with ScreenController the push
            // itself may still be waiting for asynchronous loading.
            screen.SetSelectedTab(targetTabIndex);

            return screen;
        }

        public static T PushTabScreen<T, Arg>(this IScreenController controller,
            Arg screenArgument,
            bool reset = true,
            bool refresh = true,
            Action<T> beforeShow = null,
            int targetTabIndex = 0
        ) where T : GuiTabScreen, IInitializable<Arg>
        {
            // Initialize runs before the caller's beforeShow, so that callback already sees the
            // argument applied; with ScreenController both run before the screen is shown.
            Action<T> initializeThenBeforeShow = (t) => { t.Initialize(screenArgument); beforeShow?.Invoke(t); };

            return controller.PushTabScreen<T>(reset, refresh, initializeThenBeforeShow, targetTabIndex);
        }

        public static T PushTabScreen<T, Arg1, Arg2>(this IScreenController controller,
            Arg1 firstArgument,
            Arg2 secondArgument,
            bool reset = true,
            bool refresh = true,
            Action<T> beforeShow = null,
            int targetTabIndex = 0
        ) where T : GuiTabScreen, IInitializable<Arg1, Arg2>
        {
            Action<T> initializeThenBeforeShow = (t) => { t.Initialize(firstArgument, secondArgument); beforeShow?.Invoke(t); };

            return controller.PushTabScreen<T>(reset, refresh, initializeThenBeforeShow, targetTabIndex);
        }

        public static T PushScreen<T, Arg>(this IScreenController controller,
            Arg screenArgument,
            bool reset = true,
            bool refresh = true,
            Action<T> beforeShow = null
        ) where T : class, IGuiScreen, IInitializable<Arg>
        {
            Action<T> initializeThenBeforeShow = (t) => { t.Initialize(screenArgument); beforeShow?.Invoke(t); };

            return controller.PushScreen<T>(reset, refresh, initializeThenBeforeShow);
        }

        public static T PushScreen<T, Arg1, Arg2>(this IScreenController controller,
            Arg1 firstArgument,
            Arg2 secondArgument,
            bool reset = true,
            bool refresh = true,
            Action<T> beforeShow = null
        ) where T : class, IGuiScreen, IInitializable<Arg1, Arg2>
        {
            Action<T> initializeThenBeforeShow = (t) => { t.Initialize(firstArgument, secondArgument); beforeShow?.Invoke(t); };

            return controller.PushScreen<T>(reset, refresh, initializeThenBeforeShow);
        }

        public static T SecureScreen<T, Arg>(this IScreenController controller,
                                                Arg screenArgument,
                                                bool reset = true,
                                                bool refresh = true,
                                                Action<T> beforeShow = null)
                                                where T : class, IGuiScreen, IInitializable<Arg>
        {
            Action<T> initializeThenBeforeShow = (t) => { t.Initialize(screenArgument); beforeShow?.Invoke(t); };

            // With ScreenController, when T is already current this callback runs on the existing
            // instance, so Initialize runs again on it rather than on a new screen.
            return controller.SecureScreen<T>(reset, refresh, initializeThenBeforeShow);
        }


        public static T SecureScreen<T, Arg1, Arg2>(this IScreenController controller,
                                                        Arg1 firstArgument,
                                                        Arg2 secondArgument,
                                                        bool reset = true,
                                                        bool refresh = true,
                                                        Action<T> beforeShow = null)
                                                        where T : class, IGuiScreen, IInitializable<Arg1, Arg2>
        {
            Action<T> initializeThenBeforeShow = (t) => { t.Initialize(firstArgument, secondArgument); beforeShow?.Invoke(t); };

            return controller.SecureScreen<T>(reset, refresh, initializeThenBeforeShow);
        }

    }
}
