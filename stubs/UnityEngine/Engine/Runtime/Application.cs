// Stands in for the Unity engine: Application. Paths and batch mode come from PlayerLoopHost.Configure;
// Quit asks the frame loop to quit (PlayerLoopHost.QuitRequested).
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace UnityEngine
{
    public enum RuntimePlatform
    {
        OSXPlayer = 1,
        WindowsPlayer = 2,
        LinuxPlayer = 13
    }

    public enum UserAuthorization
    {
        WebCam = 1,
        Microphone = 2
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        internal static string s_DataPath = Directory.GetCurrentDirectory().Replace('\\', '/');
        internal static string s_PersistentDataPath = Path.Combine(Path.GetTempPath(), "UnityEngineStandIn").Replace('\\', '/');
        internal static bool s_IsBatchMode;

        [ThreadStatic] private static bool s_InLogCallback;

        public static event LogCallback logMessageReceived;
        public static event LogCallback logMessageReceivedThreaded;

        public static string dataPath { get { return s_DataPath; } }

        public static string persistentDataPath
        {
            get
            {
                Directory.CreateDirectory(s_PersistentDataPath);
                return s_PersistentDataPath;
            }
        }

        public static bool isPlaying { get { return true; } }

        public static bool isBatchMode { get { return s_IsBatchMode; } }

        public static int targetFrameRate { get; set; } = -1;

        /// <summary>
        /// Any operating system other than Windows or macOS reports LinuxPlayer in this stub,
        /// whereas Unity reports the actual platform it runs on.
        /// </summary>
        public static RuntimePlatform platform
        {
            get
            {
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    return RuntimePlatform.WindowsPlayer;
                }
                return RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ? RuntimePlatform.OSXPlayer : RuntimePlatform.LinuxPlayer;
            }
        }

        public static void Quit()
        {
            PlayerLoopHost.RequestQuit();
        }

        /// <summary>There is no user to ask: the request completes at once (the microphone itself finds no device).</summary>
        public static AsyncOperation RequestUserAuthorization(UserAuthorization mode)
        {
            AsyncOperation operation = new AsyncOperation();
            operation.Complete();
            return operation;
        }

        internal static void CallLogCallbacks(string condition, string stackTrace, LogType type)
        {
            if (s_InLogCallback)
            {
                return;
            }
            s_InLogCallback = true;
            try
            {
                LogCallback threaded = logMessageReceivedThreaded;
                if (threaded != null)
                {
                    threaded(condition, stackTrace, type);
                }
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e);
            }
            finally
            {
                s_InLogCallback = false;
            }
            if (PlayerLoopHost.IsMainThread)
            {
                CallMainThreadLogCallback(condition, stackTrace, type);
            }
            else
            {
                PlayerLoopHost.RunOnMainThread(() => CallMainThreadLogCallback(condition, stackTrace, type));
            }
        }

        private static void CallMainThreadLogCallback(string condition, string stackTrace, LogType type)
        {
            LogCallback handler = logMessageReceived;
            if (handler == null || s_InLogCallback)
            {
                return;
            }
            s_InLogCallback = true;
            try
            {
                handler(condition, stackTrace, type);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e);
            }
            finally
            {
                s_InLogCallback = false;
            }
        }

        internal static void ClearListeners()
        {
            logMessageReceived = null;
            logMessageReceivedThreaded = null;
        }
    }
}
