/*
 * Checks that the program's own bindings, without the test installer, resolve the services the
 * loading jobs start from. The screen stack is supplied by hand as a Canvas with a
 * ScreenController child, and then each interface has to resolve to its concrete class, or to the
 * very instance the test created.
 */
using SytaRen.Loading;
using SytaRen.Screen.Controller;
using SytaRen.Services;
using SytaRen.Web;
using UnityEngine;
using Xunit;

namespace SytaRen.Test.Tests.App
{
    public class CompositionTests
    {
        [Fact]
        public void TheProgramsOwnBindingsResolveWhatTheJobsStartFrom()
        {
            using var program = new TestProgram(testInstaller: false);
            // The Canvas prefab carries the screen stack: the test makes a Canvas that holds one.
            var canvas = new GameObject("Canvas").AddComponent<Canvas>();
            // Rebind replaces whatever Canvas binding the installer made. Anything that resolves
            // Canvas then gets this instance as one shared object.
            program.Container.Rebind<Canvas>().FromInstance(canvas).AsSingle();
            var screensObject = new GameObject("Screens");
            screensObject.transform.SetParent(canvas.transform, false);
            // InstantiateComponent adds the controller and injects it. The Assert.Same that
            // follows shows that the IScreenController binding returns this same component and
            // does not build a new one.
            var screens = program.Container.InstantiateComponent<ScreenController>(screensObject);
            Assert.Same(screens, program.Resolve<IScreenController>());
            var loading = program.AddLoadingOverlay();

            Assert.IsType<ServerCache>(program.Resolve<IServerAPI>());
            Assert.IsType<LoginManager>(program.Resolve<ILoginManager>());
            Assert.IsType<Configuration>(program.Resolve<Configuration>());
            Assert.Same(loading, program.Resolve<GuiLoading>());
            Assert.IsType<SessionRecorder>(program.Resolve<SessionRecorder>());
            Assert.NotNull(program.Resolve<LoadingTask.Factory>());
        }
    }
}
