// Stands in for the Unity player, the host that loads the program: it does what the scene's
// SceneContext does (installs DRASATORMonoInstaller, creates the NonLazy roots) and then runs
// frames through the engine stand-in until the program quits or the frame limit is reached.
using System;
using System.IO;
using System.Threading;
using SytaRen.DI.Installers;
using UnityEngine;
using Zenject;

namespace SytaRen.Player
{
    public static class Player
    {
        /// <summary>
        /// Arguments: --frames N (default 600), --root DIR (default a new temporary folder; it holds
        /// SytaRen_Data with the project's Resources, config.cfg and the persistent data); the rest
        /// go to the program as its command line.
        /// </summary>
        public static int Main(string[] args)
        {
            int frames = 600;
            string root = null;
            var programArgs = new System.Collections.Generic.List<string>();
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--frames" && i + 1 < args.Length) frames = int.Parse(args[++i]);
                else if (args[i] == "--root" && i + 1 < args.Length) root = args[++i];
                else programArgs.Add(args[i]);
            }
            root = Path.GetFullPath(root ?? Path.Combine(Path.GetTempPath(), "SytaRen-" + Guid.NewGuid().ToString("N")));

            // The data folder holds the project's Resources, as a built player's *_Data folder does.
            string dataPath = Path.Combine(root, "SytaRen_Data");
            Directory.CreateDirectory(dataPath);
            string resources = Path.Combine(dataPath, "Resources");
            if (!Directory.Exists(resources))
            {
                Directory.CreateSymbolicLink(resources, FindProjectResources());
            }
            PlayerLoopHost.Configure(dataPath, Path.Combine(root, "persistent"), 1920, 1080, programArgs.ToArray());
            Debug.Log("Player root: " + root);

            // The scene holds the main camera and the context that installs the program.
            new GameObject("Main Camera", typeof(Camera));
            var container = new DiContainer();
            var installer = new GameObject("SceneContext").AddComponent<DRASATORMonoInstaller>();
            container.Inject(installer);
            installer.InstallBindings();
            container.ResolveRoots((type, e) => Debug.LogError(
                string.Format("Root {0} can't be made: {1}", type.Name, (e.InnerException ?? e).Message)));

            int frame = 0;
            for (; frame < frames && !PlayerLoopHost.QuitRequested; frame++)
            {
                PlayerLoopHost.RunFrame();
                Thread.Sleep(1000 / (Application.targetFrameRate > 0 ? Application.targetFrameRate : 60));
            }
            Debug.Log(string.Format("Player stopped after {0} frames{1}.", frame, PlayerLoopHost.QuitRequested ? " (the program quit)" : ""));
            return 0;
        }

        private static string FindProjectResources()
        {
            foreach (string start in new[] { AppContext.BaseDirectory, Environment.CurrentDirectory })
            {
                for (var dir = new DirectoryInfo(start); dir != null; dir = dir.Parent)
                {
                    string candidate = Path.Combine(dir.FullName, "003_SytaRen", "Resources");
                    if (Directory.Exists(candidate)) return candidate;
                }
            }
            throw new DirectoryNotFoundException("003_SytaRen/Resources not found above " + Environment.CurrentDirectory);
        }
    }
}
