/*
 * Runs a WizardProgram with substituted screens and server and checks what logging out and
 * choosing an institution do to the screen stack and the version check.
 */
using System.Collections.Generic;
using NSubstitute;
using SytaRen.Screen;
using SytaRen.Screen.Transition;
using SytaRen.Services;
using SytaRen.TransferModel.Customer;
using Xunit;

namespace SytaRen.Test.Tests.Wizards
{
    public class LogoutAndInstitutionTests
    {
        [Fact]
        public void LogoutResetsTheScreensAndChecksForUpdatesTheNextFrame()
        {
            using var app = new WizardProgram();
            app.Program.Resolve<ApplicationSetup>();
            // After two frames of setup, the login screen has been pushed and the version asked
            // for once.
            app.Program.Frames(2);
            app.Screens.Received(1).PushScreen<GuiLogin>();
            app.Server.ReceivedWithAnyArgs(1).GetVersion(default, default);

            app.Events.TriggerEvent(EventManager.Event.OnLogout);
            app.Screens.Received(1).ResetScreenStack();
            // Logout resets the stack at once, but the second version check waits for the next
            // frame.
            app.Server.ReceivedWithAnyArgs(1).GetVersion(default, default);
            app.Program.Frames();
            app.Server.ReceivedWithAnyArgs(2).GetVersion(default, default);
        }

        [Fact]
        public void ChoosingAnotherInstitutionResetsTheStackToTeacherMain()
        {
            using var app = new WizardProgram();
            var login = app.Program.Container.InstantiateComponentOnNewGameObject<LoginManager>();
            var changes = new List<Institution>();
            // These subscribers record the events that setting SelectedInstitution raises.
            app.Events.SubscribeTo<Institution>(EventManager.Event.OnActiveInstitutionChanged, (source, i) => changes.Add(i));
            ScreenTransition transition = null;
            app.Events.SubscribeTo<ScreenTransition>(EventManager.Event.InvokeTransition, (source, t) => transition = t);

            login.SelectedInstitution = TestData.Get<Institution>(2);
            Assert.Equal(new[] { TestData.Get<Institution>(2) }, changes);
            Assert.Equal(typeof(GuiTeacherMain), transition.DestinationScreen);
            // The transition only names its destination; the stack is reset when the transition is
            // invoked on the screens.
            transition.Invoke(app.Screens);
            app.Screens.Received(1).ResetScreenStackTo<GuiTeacherMain>();
        }
    }
}
