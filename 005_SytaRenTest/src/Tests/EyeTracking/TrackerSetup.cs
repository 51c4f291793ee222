using System.Reflection;
using NSubstitute;
using SytaRen.DI.Factories;
using SytaRen.EyeTracking;
using SytaRen.EyeTracking.Tobii;
using SytaRen.Screen;
using UnityEngine;

namespace SytaRen.Test.Tests.EyeTracking
{
    /// <summary>
    /// What the eye-tracking jobs need of the Canvas and EventManager prefabs, and a tracker of the
    /// test's own in place of the device.
    /// </summary>
    internal static class TrackerSetup
    {
        /// <summary>
        /// The menu and headbox of the Canvas prefab, bound hidden (the menu with the one field
        /// IsShowingMenu reads), and its toast.
        /// </summary>
        public static void AddCanvasParts(this TestProgram program)
        {
            program.Container.BindSubstitute<IToast>();
            var menu = Inactive<GuiMenu>();
            SetField(menu, "container", Inactive<RectTransform>());
            program.Container.Rebind<GuiMenu>().FromInstance(menu).AsSingle();
            var headbox = Inactive<GuiHeadbox>();
            headbox.CanAppear = true;
            program.Container.Rebind<GuiHeadbox>().FromInstance(headbox).AsSingle();
        }

        /// <summary>
        /// Makes every tracker the program creates the given one, starts the GazeHandler and runs
        /// past its first second, in which it passes no gaze on.
        /// </summary>
        public static GazeHandler StartGazeHandler(this TestProgram program, IEyeTracker tracker)
        {
            program.Container.BindSubstitute<EyeTrackerFactory>(f => f.Create(Arg.Any<EyeTrackerType>()).Returns(tracker));
            var gazeHandler = program.Resolve<GazeHandler>();
            program.Frames(61);
            return gazeHandler;
        }

        /// <summary>
        /// The GazeHandler makes the tracker config.cfg names (by default the Pro SDK's), and the
        /// frames run until what its Initialize hands to the main thread has run.
        /// </summary>
        public static TobiiEyeTracker StartTobiiTracker(this TestProgram program)
        {
            program.AddCanvasParts();
            var gazeHandler = program.Resolve<GazeHandler>();
            program.Frames(4);
            return (TobiiEyeTracker)gazeHandler.GetEyeTracker();
        }

        public static IEyeTracker ConnectedTracker()
        {
            var tracker = Substitute.For<IEyeTracker>();
            tracker.HasTracker().Returns(true);
            return tracker;
        }

        public static T Inactive<T>() where T : Component
        {
            var gameObject = new GameObject(typeof(T).Name);
            gameObject.SetActive(false);
            return gameObject.AddComponent<T>();
        }

        public static void SetField(object target, string name, object value) => Field(target, name).SetValue(target, value);

        public static T GetField<T>(object target, string name) => (T)Field(target, name).GetValue(target);

        private static FieldInfo Field(object target, string name) =>
            target.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance);
    }
}
