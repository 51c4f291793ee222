/*
 * Drives logins against the test server. The cases are a pupil's successful login, a wrong
 * password, and a newly registered pupil who is refused until a teacher saves settings with a
 * positive InformedRights consent. Each test starts BackEnd before the program, so the program
 * finds the server at its address. Replies arrive over frames, so every check waits with RunUntil.
 */
using System.Collections.Generic;
using System.Linq;
using NSubstitute;
using SytaRen.Screen;
using SytaRen.ServerStandIn;
using SytaRen.Services;
using SytaRen.TransferModel.Meta;
using SytaRen.TransferModel.User;
using SytaRen.Web;
using Xunit;

namespace SytaRen.Test.Tests.Server
{
    public class LoginTests
    {
        [Fact]
        public void PupilLogsInWithUsernameAndPassword()
        {
            using var server = BackEnd.Start(ServerProgram.Address);
            using var program = ServerProgram.Start();
            var events = program.Resolve<EventManager>();
            var raised = new List<EventManager.Event>();
            // Both handlers append to one list, so the assertion at the end also checks the order
            // of the two events.
            events.SubscribeTo(EventManager.Event.OnStudentLoggedIn, () => raised.Add(EventManager.Event.OnStudentLoggedIn));
            events.SubscribeTo(EventManager.Event.OnUserLoggedIn, () => raised.Add(EventManager.Event.OnUserLoggedIn));

            // LogIn returns only once CurrentUser is set.
            var login = program.LogIn("elev", "elev123");

            Assert.Equal(2, login.CurrentUser.Id);
            Assert.Equal("Eksempelskolen", login.SelectedInstitution.Name);
            // The pupil-specific event comes before the general user event.
            Assert.Equal(new[] { EventManager.Event.OnStudentLoggedIn, EventManager.Event.OnUserLoggedIn }, raised);
        }

        [Fact]
        public void WrongPasswordShowsTheLoginErrorAndLogsNobodyIn()
        {
            using var server = BackEnd.Start(ServerProgram.Address);
            using var program = ServerProgram.Start();
            var codes = new List<object>();
            // The login error carries its code as an object argument, compared below with the enum
            // value.
            program.Resolve<EventManager>().SubscribeTo<object>(EventManager.Event.OnLoginError, (source, code) => codes.Add(code));
            var login = program.Resolve<ILoginManager>();

            // The password is one character short of the right one.
            login.Login("elev", "elev12");

            Assert.True(program.RunUntil(() => codes.Count > 0));
            Assert.Equal(new object[] { RequestError.ErrorType.InvalidAuthentication }, codes);
            Assert.Null(login.CurrentUser);
            // The toast is the substitute bound in ServerProgram. Received(1) demands exactly one
            // Show call with this key and the flag false.
            program.Resolve<IToast>().Received(1).Show("error.login", false);
        }

        [Fact]
        public void APupilIsLetInOnlyOnceTheTeachersSettingsGiveInformedRights()
        {
            using var server = BackEnd.Start(ServerProgram.Address);
            using var program = ServerProgram.Start();
            var api = program.Resolve<IServerAPI>();
            var toast = program.Resolve<IToast>();
            var pupils = 0;
            program.Resolve<EventManager>().SubscribeTo(EventManager.Event.OnStudentLoggedIn, () => pupils++);
            var login = program.LogIn("laerer", "laerer123");
            long id = 0;
            // The register callback's first argument is the new user's id, so id > 0 marks the
            // reply.
            api.Register(new RegisterModel { Username = "nyelev", Password = "hemmelig", FullName = "Ny Elev", InstitutionId = 1 }, (r, s) => id = r);
            Assert.True(program.RunUntil(() => id > 0));

            login.Login("nyelev", "hemmelig");
            // The refusal is observed only through the toast, so the test waits for any call on
            // it.
            Assert.True(program.RunUntil(() => toast.ReceivedCalls().Any()));
            toast.Received(1).Show("error.studentnotinformed", true);
            // Zero here means OnStudentLoggedIn was not raised for the refused pupil.
            Assert.Equal(0, pupils);

            login.Login("laerer", "laerer123");
            Assert.True(program.RunUntil(() => login.CurrentUser.IsTeacher));
            // The settings target the new pupil through the id returned by Register.
            var settings = new UserSettings { InstitutionId = 1 };
            settings.Id = id;
            settings.ConsentOptions.Add(new UserSettings.ConsentOption { ConsentKey = "InformedRights", IsPositive = true });
            var saved = false;
            // The error callback does nothing, so a failed save leaves saved false and the
            // RunUntil below fails.
            api.SaveUserSettings(settings, (r, s) => saved = r, (e, s) => { });
            Assert.True(program.RunUntil(() => saved));

            login.Login("nyelev", "hemmelig");
            Assert.True(program.RunUntil(() => pupils == 1));
            Assert.Equal("nyelev", login.CurrentUser.Username);
            // Still one call in total: the second pupil login showed no new refusal.
            toast.Received(1).Show("error.studentnotinformed", true);
        }
    }
}
