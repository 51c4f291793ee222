/*
 * Exercises the program's ScreenController: pushing and overlaying screens, popping on Back,
 * reusing the top screen, resetting, dismissing, and the error for a missing prefab. Screens
 * places the controller under the Canvas and, unless prefabs are wanted, replaces the screen
 * factory with one that adds the screen component to a bare GameObject. Tests drive the controller
 * directly or through EventManager events and check Count, the current screen and which screen
 * objects are destroyed.
 */
using System;
using System.Collections.Generic;
using SytaRen.DI.Factories;
using SytaRen.Screen;
using SytaRen.Screen.Controller;
using SytaRen.Screen.Transition;
using UnityEngine;
using Xunit;
using Zenject;

namespace SytaRen.Test.Tests.App
{
    public class ScreenStackTests
    {
        /// <summary>
        /// The screen prefabs are not shipped, so the screens are the project's own screen
        /// components on new GameObjects; GuiDialog and GuiBookSurvey show and hide without their
        /// prefab's content (GuiBookSurvey's Start, which fills the prefab's labels, only logs).
        /// </summary>
        private class ScreensWithoutPrefabs : IFactory<Type, IGuiScreen>
        {
            [Inject] public DiContainer Container { private get; set; }

            public IGuiScreen Create(Type type)
            {
                // Each screen object gets a CanvasGroup and starts inactive, so Unity runs none of
                // the component's callbacks before it is injected.
                var go = new GameObject(type.Name, typeof(CanvasGroup));
                go.SetActive(false);
                var screen = (IGuiScreen)go.AddComponent(type);
                // AddComponent goes around the container, so the screen is injected by hand.
                Container.Inject(screen);
                return screen;
            }
        }

        /// <summary>The program's ScreenController inside the Canvas, as IScreenController resolves it.</summary>
        private static ScreenController Screens(TestProgram program, bool withPrefabs = false)
        {
            program.AddLoadingOverlay();
            if (!withPrefabs)
            {
                // The prefab-loading factory is unbound first so the substitute binding below is
                // the only one.
                program.Container.Unbind<GuiScreenFactory>();
                program.Container.BindFactory<Type, IGuiScreen, GuiScreenFactory>().FromFactory<ScreensWithoutPrefabs>();
            }
            var go = new GameObject("Screens");
            // The object stays inactive while it is parented and the container adds
            // ScreenController, so the controller starts with its injections done and its place
            // under the Canvas.
            go.SetActive(false);
            go.transform.SetParent(program.Resolve<Canvas>().transform, false);
            program.Container.InstantiateComponent<ScreenController>(go);
            go.SetActive(true);
            // The cast expects IScreenController to resolve to a ScreenController.
            return (ScreenController)program.Resolve<IScreenController>();
        }

        [Fact]
        public void OverlayTransitionKeepsTheScreenBelowAndBackPopsIt()
        {
            using var program = new TestProgram();
            var screens = Screens(program);
            var events = program.Resolve<EventManager>();
            var changes = new List<string>();
            events.SubscribeTo<IGuiScreen>(EventManager.Event.OnScreenChanged, (source, screen) => changes.Add(screen.GetType().Name));

            var survey = screens.PushScreen<GuiBookSurvey>();
            // A push transition raised as an event lays the dialog over the survey: both objects
            // stay active and Count becomes 2.
            events.TriggerEvent(EventManager.Event.InvokeTransition, null, ScreenTransition.CreatePushTransition<GuiDialog>());
            var dialog = (GuiDialog)screens.GetCurrentScreen();
            Assert.Equal(2, screens.Count);
            Assert.True(survey.gameObject.activeSelf && dialog.gameObject.activeSelf);

            events.TriggerEvent(EventManager.Event.OnBack);
            // The popped dialog is expected to be destroyed, and Unity's == null reports a
            // destroyed object only after the frame in which it was destroyed, hence the frame
            // before the asserts.
            program.Frames(1);

            Assert.Same(survey, screens.GetCurrentScreen());
            Assert.Equal(1, screens.Count);
            Assert.True(dialog == null);
            // OnScreenChanged fires once for each new top screen: survey pushed, dialog pushed,
            // survey back on top.
            Assert.Equal(new[] { "GuiBookSurvey", "GuiDialog", "GuiBookSurvey" }, changes);
        }

        [Fact]
        public void SecureScreenReusesTheTopScreen()
        {
            using var program = new TestProgram();
            var screens = Screens(program);
            screens.PushScreen<GuiBookSurvey>();
            var dialog = screens.PushScreen<GuiDialog>();

            // Securing the type already on top hands back that same instance and pushes nothing,
            // so Count stays 2.
            Assert.Same(dialog, screens.SecureScreen<GuiDialog>());
            Assert.Equal(2, screens.Count);
        }

        [Fact]
        public void ResetScreenStackLeavesTheBottomScreenAndEndsTheSession()
        {
            using var program = new TestProgram();
            var screens = Screens(program);
            bool terminated = false;
            program.Resolve<EventManager>().SubscribeTo(EventManager.Event.OnSessionTerminated, () => terminated = true);
            var survey = screens.PushScreen<GuiBookSurvey>();
            screens.PushScreen<GuiDialog>();
            screens.PushScreen<GuiDialog>();

            // Both dialogs are popped, the survey at the bottom stays and is returned, and
            // OnSessionTerminated is raised.
            Assert.Same(survey, screens.ResetScreenStack());
            Assert.Equal(1, screens.Count);
            Assert.True(terminated);
        }

        [Fact]
        public void ResetScreenStackToPopsDownToTheScreenOrPushesIt()
        {
            using var program = new TestProgram();
            var screens = Screens(program);
            var survey = screens.PushScreen<GuiBookSurvey>();
            screens.PushScreen<GuiDialog>();
            screens.PushScreen<GuiDialog>();

            Assert.Same(survey, screens.ResetScreenStackTo<GuiBookSurvey>());
            Assert.Equal(1, screens.Count);

            // No dialog is left after the first reset, so this call pushes a new one on top of the
            // survey, giving Count 2.
            var dialog = screens.ResetScreenStackTo<GuiDialog>(popLast: false);
            Assert.Same(dialog, screens.GetCurrentScreen());
            Assert.Equal(2, screens.Count);
        }

        [Fact]
        public void DismissScreenRemovesAScreenBelowTheTopSilently()
        {
            using var program = new TestProgram();
            var screens = Screens(program);
            var survey = screens.PushScreen<GuiBookSurvey>();
            var dialog = screens.PushScreen<GuiDialog>();

            // The survey below the dialog is removed and destroyed while the dialog stays current.
            screens.DismissScreen<GuiBookSurvey>();
            program.Frames(1);

            Assert.Same(dialog, screens.GetCurrentScreen());
            Assert.Equal(1, screens.Count);
            Assert.True(survey == null);
        }

        [Fact]
        public void MissingScreenPrefabIsAnErrorNamingItsPath()
        {
            using var program = new TestProgram();
            // withPrefabs keeps the real factory, which looks for screen prefabs that are not
            // present here.
            var screens = Screens(program, withPrefabs: true);

            // The failed push must throw a ZenjectException naming the prefab path and leave the
            // stack empty.
            var error = Assert.Throws<ZenjectException>(() => screens.PushScreen<GuiLogin>());
            Assert.Contains("Screen/GuiLogin", error.Message);
            Assert.Equal(0, screens.Count);
        }
    }
}
