using System;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using SytaRen.DI;
using SytaRen.Loading;
using SytaRen.Screen;
using UnityEngine;
using Zenject;

// The program keeps its paths and several services in static state, so tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace SytaRen.Test.Tests
{
    /// <summary>
    /// The program as a test starts it: the engine stand-in is configured once for the test run
    /// (the program copies its paths into static fields on first use) with a data folder that holds
    /// the project's Resources, and each test builds the container as the program does
    /// (DRASATORInstaller, then the project's TestInstaller unless the test wants the real server),
    /// then pumps frames.
    /// </summary>
    public sealed class TestProgram : IDisposable
    {
        /// <summary>The folder that holds the data folder, config.cfg and the persistent data.</summary>
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "SytaRen-tests-" + Guid.NewGuid().ToString("N"));

        static TestProgram()
        {
            string dataPath = Path.Combine(Root, "SytaRen_Data");
            Directory.CreateDirectory(dataPath);
            string resources = Path.Combine(dataPath, "Resources");
            Directory.CreateSymbolicLink(resources, ProjectPath("003_SytaRen", "Resources"));
            AppDomain.CurrentDomain.ProcessExit += (sender, args) =>
            {
                Directory.Delete(resources);
                Directory.Delete(Root, true);
            };
            PlayerLoopHost.Configure(dataPath, Path.Combine(Root, "persistent"), 1920, 1080, new[] { "-batchmode" });
        }

        public DiContainer Container { get; } = new DiContainer();

        public TestProgram(bool testInstaller = true)
        {
            PlayerLoopHost.Reset();
            new GameObject("Main Camera", typeof(Camera));
            DRASATORInstaller.Install(Container);
            // The EventManager prefab carries only the EventManager and the EventSystem components;
            // no prefab is shipped, so the test binds the components themselves.
            var events = new GameObject("EventManager", typeof(UnityEngine.EventSystems.EventSystem));
            Container.Rebind<EventManager>().FromInstance(events.AddComponent<EventManager>()).AsSingle();
            if (testInstaller)
            {
                TestInstaller.Install(Container);
            }
        }

        public T Resolve<T>() => Container.Resolve<T>();

        /// <summary>
        /// Binds a Canvas holding the loading overlay, which runs the program's loading tasks. The
        /// Canvas prefab is not shipped, so the test makes the overlay with the label, the connection
        /// icon and the menu logo its prefab sets; the other parts of the prefab (screens, menu,
        /// headbox, toast) stay unbound.
        /// </summary>
        public GuiLoading AddLoadingOverlay()
        {
            var canvas = new GameObject("Canvas").AddComponent<Canvas>();
            Container.Rebind<Canvas>().FromInstance(canvas).AsSingle();
            var overlay = new GameObject("Loading", typeof(CanvasGroup));
            overlay.SetActive(false);
            overlay.transform.SetParent(canvas.transform, false);
            var loading = Container.InstantiateComponent<GuiLoading>(overlay);
            typeof(GuiLoading).GetField("progressLabel", BindingFlags.NonPublic | BindingFlags.Instance)
                .SetValue(loading, new GameObject("Progress").AddComponent<TMPro.TextMeshProUGUI>());
            typeof(GuiLoading).GetField("bgLoadingIcon", BindingFlags.NonPublic | BindingFlags.Instance)
                .SetValue(loading, new GameObject("Connection").AddComponent<UnityEngine.UI.Image>());
            // The overlay spins the menu's logo while a task runs. The menu is not part of this
            // overlay, so it gets an inactive menu of its own that holds only that logo.
            var menuObject = new GameObject("Menu");
            menuObject.SetActive(false);
            var menu = menuObject.AddComponent<GuiMenu>();
            typeof(GuiMenu).GetField("logo", BindingFlags.NonPublic | BindingFlags.Instance)
                .SetValue(menu, new GameObject("Logo", typeof(UnityEngine.UI.Image)).AddComponent<UnityEngine.UI.Button>());
            loading.Menu = menu;
            // An IInitializable root: the program's start initializes it, so a server error fails the running task.
            loading.Initialize();
            overlay.SetActive(true);
            return loading;
        }

        public void Frames(int count = 1)
        {
            for (int i = 0; i < count; i++)
            {
                PlayerLoopHost.RunFrame();
            }
        }

        /// <summary>Runs frames until done is true (waiting a little each frame for real I/O); false if maxFrames pass first.</summary>
        public bool RunUntil(Func<bool> done, int maxFrames = 3000)
        {
            for (int i = 0; i < maxFrames; i++)
            {
                if (done()) return true;
                PlayerLoopHost.RunFrame();
                Thread.Sleep(1);
            }
            return done();
        }

        /// <summary>A path in the repository, found from where this file was compiled.</summary>
        public static string ProjectPath(params string[] parts) => Path.GetFullPath(Path.Combine(
            Path.GetDirectoryName(SourceFile()), "..", "..", "..", Path.Combine(parts)));

        private static string SourceFile([CallerFilePath] string path = "") => path;

        public void Dispose() => PlayerLoopHost.Reset();
    }
}
