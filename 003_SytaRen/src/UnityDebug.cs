/*
 * Debug logging helpers. An injected initializer sets the Unity logger's filter from the
 * configuration, and static methods log the calling method's name together with its parameters or
 * given values.
 */
using SytaRen.Services;
using System.Diagnostics;
using System.Reflection;
using System.Text;
using UnityEngine;
using Zenject;
using Debug = UnityEngine.Debug;

public class UnityDebug : IInitializable
{
    public static readonly string TIME_FORMAT = "HH:mm:ss fff";

    [Inject]
    public Configuration Configuration { private get; set; }

    private static ILogger logger = Debug.unityLogger;

    public void Initialize()
    {
        // With DEBUG on, every log type passes; otherwise only exceptions are logged.
        if (Configuration.DEBUG)
        {
            logger.filterLogType = LogType.Log;
        }
        else
        {
            logger.filterLogType = LogType.Exception;
        }
    }

    public static void LogMethod(params object[] args)
    {
        StackTrace stackTrace = new StackTrace();
        // Frame 1 is the method that called LogMethod.
        MethodBase method = stackTrace.GetFrame(1).GetMethod();

        ParameterInfo[] parameters = method.GetParameters();
        string argumentString = BuildArgumentsString(parameters, args);

        // One value beyond the parameter count is read as a return value. Example: Foo(int a)
        // calling LogMethod(3, 7) logs "Foo(System.Int32 a = 3) => 7". Any further values are
        // dropped.
        if (args.Length > parameters.Length)
        {
            Debug.LogFormat("{0}({1}) => {2}", method.Name, argumentString, args[parameters.Length]);
        }
        else
        {
            Debug.LogFormat("{0}({1})", method.Name, argumentString);
        }
    }

    public static void LogVariables(params object[] args)
    {
        StackTrace stackTrace = new StackTrace();
        // Logs the caller's name and the values joined by commas, without parameter names.
        MethodBase method = stackTrace.GetFrame(1).GetMethod();

        Debug.LogFormat("{0}: {1}", method.Name, string.Join(", ", args));
    }

    private static string BuildArgumentsString(ParameterInfo[] parameters, object[] args)
    {
        StringBuilder builder = new StringBuilder();
        for (int i = 0; i < parameters.Length; i++)
        {
            builder.Append(parameters[i].ParameterType.ToString());
            builder.Append(' ');
            builder.Append(parameters[i].Name);
            // A parameter without a matching value is written as type and name only, and a null
            // value prints as "null".
            if (args != null && args.Length > i)
            {
                builder.Append(" = ");
                object arg = args[i];
                builder.Append(arg == null ? "null" : arg.ToString());
            }
            if (i + 1 < parameters.Length)
            {
                builder.Append(", ");
            }
        }
        return builder.ToString();
    }
}
