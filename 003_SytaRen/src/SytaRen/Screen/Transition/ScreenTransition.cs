/*
 * Packages a screen change as an action on an IScreenController together with the destination
 * screen type. The constructor is private, so instances come only from the static factory methods.
 * ScreenController runs the action when an InvokeTransition event carries one.
 */
using System;

namespace SytaRen.Screen.Transition
{
    public class ScreenTransition : IScreenTransition
    {
        /// <summary>
        /// Taken from the factory's type argument; CreateCustomTransition does not check that its
        /// action actually leads to this screen.
        /// </summary>
        public Type DestinationScreen { get; private set; }

        private readonly Action<Controller.IScreenController> invoke;

        private ScreenTransition(Action<Controller.IScreenController> invoke, Type destinationScreen)
        {
            this.invoke = invoke;
            this.DestinationScreen = destinationScreen;
        }

        public void Invoke(Controller.IScreenController sc)
        {
            this.invoke(sc);
        }

        // Constructors:

        public static ScreenTransition CreateCustomTransition<Screen>(Action<Controller.IScreenController> transition) where Screen : class, IGuiScreen
        {
            return new ScreenTransition(transition, typeof(Screen));
        }

        public static ScreenTransition CreatePushTransition<Screen>() where Screen : class, IGuiScreen
        {
            // Every built-in transition passes reset and refresh as true.
            return new ScreenTransition(sc => sc.PushScreen<Screen>(true, true, null), typeof(Screen));
        }

        public static ScreenTransition CreateSecureTransition<Screen>() where Screen : class, IGuiScreen
        {
            return new ScreenTransition(sc => sc.SecureScreen<Screen>(true, true, null), typeof(Screen));
        }

        public static ScreenTransition CreatePushTransition<Screen, Arg>(Arg arguments) where Screen : class, IGuiScreen, IInitializable<Arg>
        {
            // The argument is captured now and given to Initialize through beforeShow, before the
            // screen is shown.
            return new ScreenTransition(sc => sc.PushScreen<Screen>(true, true, s => s.Initialize(arguments)), typeof(Screen));
        }

        public static ScreenTransition CreatePushTransition<Screen, Arg1, Arg2>(Arg1 argument1, Arg2 argument2) where Screen : class, IGuiScreen, IInitializable<Arg1, Arg2>
        {
            return new ScreenTransition(sc => sc.PushScreen<Screen>(true, true, s => s.Initialize(argument1, argument2)), typeof(Screen));
        }
    }
}
