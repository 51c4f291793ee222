/*
 * Checks how NavigationController answers program events by driving the screen stack, the session
 * recorder and toasts. Navigation binds substitutes for the screen stack and the toast and makes
 * every ScreenTransition raised on InvokeTransition run against the substitute stack, so tests
 * assert on plain stack calls instead of on transition objects. Each test raises one event through
 * the EventManager and checks the calls received.
 */
using System;
using NSubstitute;
using SytaRen.Screen;
using SytaRen.Screen.Controller;
using SytaRen.Screen.Transition;
using SytaRen.Services;
using SytaRen.TransferModel.Customer;
using SytaRen.TransferModel.Session;
using Xunit;

namespace SytaRen.Test.Tests.App
{
    public class NavigationTests
    {
        /// <summary>
        /// The NavigationController as the program starts it (the Canvas holding only the loading
        /// overlay), with a substitute screen stack that runs the transitions raised to it as the
        /// program's ScreenController does.
        /// </summary>
        private static IScreenController Navigation(TestProgram program)
        {
            program.AddLoadingOverlay();
            program.Container.BindSubstitute<IScreenController>();
            program.Container.BindSubstitute<IToast>();
            var screens = program.Resolve<IScreenController>();
            // The screen stack is a substitute, so without this handler the controller's
            // transitions would reach nothing; invoking them on it turns each one into a recorded
            // call.
            program.Resolve<EventManager>().SubscribeTo<ScreenTransition>(EventManager.Event.InvokeTransition, (source, t) => t.Invoke(screens));
            program.Resolve<NavigationController>();
            // One frame runs after the controller is created so it is set up before any test
            // raises an event.
            program.Frames(1);
            return screens;
        }

        [Fact]
        public void InstitutionChangeResetsTheStackToTheTeacherMainScreen()
        {
            using var program = new TestProgram();
            var screens = Navigation(program);

            // A default Institution is enough as the event's value.
            program.Resolve<EventManager>().TriggerEvent(EventManager.Event.OnActiveInstitutionChanged, null, new Institution());

            screens.Received(1).ResetScreenStackTo<GuiTeacherMain>();
        }

        [Theory]
        [InlineData(EventManager.Event.OnLogout)]
        [InlineData(EventManager.Event.OnLoginError)]
        public void LogoutAndLoginErrorResetTheStack(EventManager.Event e)
        {
            using var program = new TestProgram();
            var screens = Navigation(program);

            program.Resolve<EventManager>().TriggerEvent(e);

            // Both events are expected to end in exactly one ResetScreenStack call.
            screens.Received(1).ResetScreenStack();
        }

        [Fact]
        public void SavedSessionPushesTheSurvey()
        {
            using var program = new TestProgram();
            var screens = Navigation(program);

            program.Resolve<EventManager>().TriggerEvent(EventManager.Event.OnSessionSaved, null, new SessionData());

            // The survey is pushed with both flags true and any setup callback.
            screens.Received(1).PushScreen(true, true, Arg.Any<Action<GuiBookSurvey>>());
        }

        [Theory]
        [InlineData(EventManager.Event.OnAcceptCalibration, true, 1)]
        [InlineData(EventManager.Event.OnDeclineCalibration, false, 0)]
        public void CalibrationAnswerSetsEyeTrackingAndStepsBack(EventManager.Event e, bool tracked, int dialogsDismissed)
        {
            using var program = new TestProgram();
            var screens = Navigation(program);
            var events = program.Resolve<EventManager>();
            var recorder = program.Resolve<ISessionRecorder>();
            // Starting from the opposite value shows that the event, and not a default, set the
            // flag.
            recorder.UseEyeTracking = !tracked;
            bool back = false;
            // Records whether the controller raised OnBack in answer to the calibration event.
            events.SubscribeTo(EventManager.Event.OnBack, () => back = true);

            events.TriggerEvent(e);

            // Accepting sets eye tracking on and dismisses one dialog; declining sets it off and
            // dismisses none, and both step back.
            Assert.Equal(tracked, recorder.UseEyeTracking);
            Assert.True(back);
            screens.Received(dialogsDismissed).DismissScreen<GuiDialog>();
        }

        [Theory]
        [InlineData(EventManager.Event.OnTrackerNotFound, "error.tracker.notfound", false)]
        [InlineData(EventManager.Event.OnTrackerInvalid, "error.tracker.invalid", true)]
        public void TrackerErrorsShowAToast(EventManager.Event e, string text, bool sticky)
        {
            using var program = new TestProgram();
            Navigation(program);

            program.Resolve<EventManager>().TriggerEvent(e);

            // The not-found toast is expected non-sticky and the invalid-tracker toast sticky,
            // each with its own text key.
            program.Resolve<IToast>().Received(1).Show(text, sticky);
        }
    }
}
