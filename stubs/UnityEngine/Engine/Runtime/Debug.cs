// Stands in for the Unity engine: Debug and its logger. Messages go to the console and to
// Application.logMessageReceived(Threaded), filtered by Debug.unityLogger.filterLogType as in Unity.
using System;
using System.Diagnostics;

namespace UnityEngine
{
    public enum LogType
    {
        Error = 0,
        Assert = 1,
        Warning = 2,
        Log = 3,
        Exception = 4
    }

    public interface ILogger
    {
        LogType filterLogType { get; set; }
    }

    public static class Debug
    {
        private static readonly UnityLogger s_Logger = new UnityLogger();

        private sealed class UnityLogger : ILogger
        {
            public UnityLogger()
            {
                filterLogType = LogType.Log;
            }

            public LogType filterLogType { get; set; }

            public bool IsLogTypeAllowed(LogType logType)
            {
                if (logType == LogType.Exception)
                {
                    return true;
                }
                return filterLogType != LogType.Exception && logType <= filterLogType;
            }
        }

        public static ILogger unityLogger { get { return s_Logger; } }

        public static void Log(object message)
        {
            Write(LogType.Log, message, null);
        }

        public static void LogFormat(string format, params object[] args)
        {
            Write(LogType.Log, string.Format(format, args), null);
        }

        public static void LogWarning(object message)
        {
            Write(LogType.Warning, message, null);
        }

        public static void LogWarningFormat(string format, params object[] args)
        {
            Write(LogType.Warning, string.Format(format, args), null);
        }

        public static void LogError(object message)
        {
            Write(LogType.Error, message, null);
        }

        public static void LogErrorFormat(string format, params object[] args)
        {
            Write(LogType.Error, string.Format(format, args), null);
        }

        public static void LogException(Exception exception)
        {
            Write(LogType.Exception, exception.GetType().Name + ": " + exception.Message, exception.ToString());
        }

        public static void DrawLine(Vector3 start, Vector3 end, Color color, float duration)
        {
        }

        private static void Write(LogType type, object message, string stackTrace)
        {
            if (!s_Logger.IsLogTypeAllowed(type))
            {
                return;
            }
            string condition = message == null ? "Null" : message.ToString();
            if (stackTrace == null)
            {
                // Log messages get an empty stack trace in this stub, whereas Unity by default
                // passes a script stack trace for them as well.
                stackTrace = type == LogType.Log ? string.Empty : StackTraceUtility.ExtractStackTrace();
            }
            if (type == LogType.Log)
            {
                Console.WriteLine(condition);
            }
            else if (type == LogType.Exception)
            {
                Console.WriteLine(type + ": " + stackTrace);
            }
            else
            {
                Console.WriteLine(type + ": " + condition);
            }
            Application.CallLogCallbacks(condition, stackTrace, type);
        }
    }

    public static class StackTraceUtility
    {
        /// <summary>The caller's stack, without the frames of the engine stand-in.</summary>
        public static string ExtractStackTrace()
        {
            StackTrace trace = new StackTrace(1, true);
            System.Text.StringBuilder builder = new System.Text.StringBuilder();
            foreach (StackFrame frame in trace.GetFrames())
            {
                System.Reflection.MethodBase method = frame.GetMethod();
                if (method == null || method.DeclaringType == null || method.DeclaringType.Assembly == typeof(Debug).Assembly)
                {
                    continue;
                }
                builder.Append(method.DeclaringType.FullName).Append(':').Append(method.Name).Append("()");
                if (frame.GetFileName() != null)
                {
                    builder.Append(" (at ").Append(frame.GetFileName()).Append(':').Append(frame.GetFileLineNumber()).Append(')');
                }
                builder.Append('\n');
            }
            return builder.ToString();
        }
    }
}
