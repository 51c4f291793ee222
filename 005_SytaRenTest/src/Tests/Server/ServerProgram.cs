using System;
using System.Reflection;
using NSubstitute;
using SytaRen.Screen;
using SytaRen.Screen.Controller;
using SytaRen.ServerStandIn;
using SytaRen.Services;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Zenject;

namespace SytaRen.Test.Tests.Server
{
    /// <summary>
    /// The program joined to the server stand-in at the address the shipped InternalSafeConfig
    /// names: the real Configuration and server connection, the Canvas parts the server-backed jobs
    /// reach but don't test as substitutes (a screen stack with the login screen on top, the toast),
    /// the loading overlay, and the roots made as the scene's context makes them. The navigation
    /// root is left out unless a job needs it (the wizards it opens): it answers the jobs' events by
    /// showing the Canvas's screens.
    /// </summary>
    internal static class ServerProgram
    {
        public const string Address = "http://127.0.0.1:5080";

        /// <summary>bind adds what must be bound before the roots are made.</summary>
        public static TestProgram Start(Action<DiContainer> bind = null, bool navigation = false)
        {
            var program = new TestProgram(testInstaller: false);
            var loginObject = new GameObject("GuiLogin");
            loginObject.SetActive(false);
            var loginScreen = loginObject.AddComponent<GuiLogin>();
            typeof(GuiLogin).GetField("logo", BindingFlags.NonPublic | BindingFlags.Instance)
                .SetValue(loginScreen, loginObject.AddComponent<Image>());
            var screens = Substitute.For<IScreenController>();
            screens.GetTopScreen<GuiLogin>().Returns(loginScreen);
            program.Container.Rebind<IScreenController>().FromInstance(screens);
            program.Container.Rebind<IScreenInfo>().FromInstance(screens);
            program.Container.BindSubstitute<IToast>();
            if (!navigation)
            {
                program.Container.Unbind<NavigationController>();
            }
            bind?.Invoke(program.Container);
            // The overlay's services are made when it is, so it comes after the substitutes.
            program.AddLoadingOverlay();
            program.Container.ResolveRoots();
            return program;
        }

        public static ILoginManager LogIn(this TestProgram program, string username = "elev", string password = "elev123")
        {
            var login = program.Resolve<ILoginManager>();
            login.Login(username, password);
            Assert.True(program.RunUntil(() => login.CurrentUser != null));
            return login;
        }

        /// <summary>Reads what the server holds; the server changes it on its own threads under the same lock.</summary>
        public static T Read<T>(this Store store, Func<Store, T> read)
        {
            lock (store)
            {
                return read(store);
            }
        }
    }
}
