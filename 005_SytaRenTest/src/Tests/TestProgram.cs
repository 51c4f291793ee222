using System;
using System.IO;
using System.Threading;
using SytaRen.DI;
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
            if (testInstaller)
            {
                TestInstaller.Install(Container);
            }
        }

        public T Resolve<T>() => Container.Resolve<T>();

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

        public static string ProjectPath(params string[] parts)
        {
            for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
            {
                if (File.Exists(Path.Combine(dir.FullName, "SytaRen.sln")))
                {
                    return Path.Combine(dir.FullName, Path.Combine(parts));
                }
            }
            throw new DirectoryNotFoundException("SytaRen.sln not found above " + AppContext.BaseDirectory);
        }

        public void Dispose() => PlayerLoopHost.Reset();
    }
}
