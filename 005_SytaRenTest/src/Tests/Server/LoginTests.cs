using System.Collections.Generic;
using NSubstitute;
using SytaRen.Screen;
using SytaRen.ServerStandIn;
using SytaRen.Services;
using SytaRen.TransferModel.Meta;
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
            events.SubscribeTo(EventManager.Event.OnStudentLoggedIn, () => raised.Add(EventManager.Event.OnStudentLoggedIn));
            events.SubscribeTo(EventManager.Event.OnUserLoggedIn, () => raised.Add(EventManager.Event.OnUserLoggedIn));

            var login = program.LogIn("elev", "elev123");

            Assert.Equal(2, login.CurrentUser.Id);
            Assert.Equal("Eksempelskolen", login.SelectedInstitution.Name);
            Assert.Equal(new[] { EventManager.Event.OnStudentLoggedIn, EventManager.Event.OnUserLoggedIn }, raised);
        }

        [Fact]
        public void WrongPasswordShowsTheLoginErrorAndLogsNobodyIn()
        {
            using var server = BackEnd.Start(ServerProgram.Address);
            using var program = ServerProgram.Start();
            var codes = new List<object>();
            program.Resolve<EventManager>().SubscribeTo<object>(EventManager.Event.OnLoginError, (source, code) => codes.Add(code));
            var login = program.Resolve<ILoginManager>();

            login.Login("elev", "elev12");

            Assert.True(program.RunUntil(() => codes.Count > 0));
            Assert.Equal(new object[] { RequestError.ErrorType.InvalidAuthentication }, codes);
            Assert.Null(login.CurrentUser);
            program.Resolve<IToast>().Received(1).Show("error.login", false);
        }
    }
}
