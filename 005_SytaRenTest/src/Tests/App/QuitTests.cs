/*
 * Checks that quitting ends the program at once when no server connections are open, and otherwise
 * asks first with a dialog. StartedApplication builds ApplicationSetup with a substitute screen
 * stack and runs one frame, so it is listening before a quit is raised; QuitRequested is then read
 * from PlayerLoopHost.
 */
using NSubstitute;
using SytaRen.Screen;
using SytaRen.Screen.Controller;
using SytaRen.Screen.Transition;
using SytaRen.Services;
using SytaRen.Web;
using UnityEngine;
using Xunit;

namespace SytaRen.Test.Tests.App
{
    public class QuitTests
    {
        private static EventManager StartedApplication(TestProgram program)
        {
            program.AddLoadingOverlay();
            program.Container.BindSubstitute<IScreenController>();
            program.Resolve<ApplicationSetup>();
            program.Frames(1);
            return program.Resolve<EventManager>();
        }

        [Fact]
        public void QuitWithoutOpenRequestsEndsTheProgram()
        {
            using var program = new TestProgram();
            var events = StartedApplication(program);

            // Raised within a frame, as the exit button and the Esc key raise it.
            events.TriggerEventNextFrame(EventManager.Event.OnApplicationQuit);
            program.Frames(1);

            Assert.True(PlayerLoopHost.QuitRequested);
        }

        [Fact]
        public void QuitWithOpenRequestsAsksFirst()
        {
            using var program = new TestProgram();
            var events = StartedApplication(program);
            // With an open connection reported, the quit must not go through; a push transition to
            // GuiDialog is expected instead.
            program.Resolve<IServerAPI>().HasActiveConnections().Returns(true);
            ScreenTransition asked = null;
            // The transition is captured rather than run, since the screen stack is a substitute.
            events.SubscribeTo<ScreenTransition>(EventManager.Event.InvokeTransition, (source, t) => asked = t);

            events.TriggerEvent(EventManager.Event.OnApplicationQuit);

            Assert.False(PlayerLoopHost.QuitRequested);
            Assert.Equal(typeof(GuiDialog), asked.DestinationScreen);
        }
    }
}
