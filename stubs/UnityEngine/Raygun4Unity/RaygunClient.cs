// Stands in for RaygunClient of Raygun4Unity (Mindscape.Raygun4Unity), the client of an online
// error-reporting service. It builds messages as the reporter expects; there is no service here,
// so Send sends nothing.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text.RegularExpressions;
using Mindscape.Raygun4Unity.Messages;

namespace Mindscape.Raygun4Unity
{
    /// <summary>
    /// Builds Raygun messages from an exception's frames or from a stack trace text whose lines
    /// match the engine or the .NET format, and hands each parsed trace to the post-processing hook
    /// before wrapping it. The API key and ApplicationVersion are ignored and a message holds only
    /// the error, tags and custom data, whereas the Raygun4Unity client keeps the key for sending
    /// and also reports version and environment details.
    /// </summary>
    public class RaygunClient
    {
        // "Namespace.Class:Method (args) (at File.cs:12)", the engine's stack trace line.
        private static readonly Regex EngineLine = new Regex(@"^(?<class>[^:\s(]+):(?<method>[^\s(]+)\s*\([^)]*\)(\s*\(at (?<file>.*):(?<line>\d+)\))?");
        // "at Namespace.Class.Method(args) in File.cs:line 12", the .NET stack trace line.
        private static readonly Regex DotNetLine = new Regex(@"^at (?<class>.+)\.(?<method>[^.(]+)\([^)]*\)( in (?<file>.*):line (?<line>\d+))?");

        public RaygunClient(string apiKey)
        {
        }

        public string ApplicationVersion { get; set; }

        public RaygunMessage BuildMessage(Exception exception, IList<string> tags, IDictionary userCustomData)
        {
            List<RaygunErrorStackTraceLineMessage> lines = new List<RaygunErrorStackTraceLineMessage>();
            foreach (StackFrame frame in new StackTrace(exception, true).GetFrames())
            {
                var method = frame.GetMethod();
                lines.Add(new RaygunErrorStackTraceLineMessage
                {
                    ClassName = method?.DeclaringType?.FullName,
                    MethodName = method?.Name,
                    FileName = frame.GetFileName(),
                    LineNumber = frame.GetFileLineNumber()
                });
            }
            return Build(exception.GetType().Name + ": " + exception.Message, lines, true, tags, userCustomData);
        }

        public RaygunMessage BuildMessage(string message, string stackTrace, IList<string> tags, IDictionary userCustomData)
        {
            List<RaygunErrorStackTraceLineMessage> lines = new List<RaygunErrorStackTraceLineMessage>();
            foreach (string text in (stackTrace ?? string.Empty).Split('\n'))
            {
                string line = text.Trim();
                Match match = EngineLine.Match(line);
                if (!match.Success)
                {
                    match = DotNetLine.Match(line);
                }
                if (match.Success)
                {
                    lines.Add(new RaygunErrorStackTraceLineMessage
                    {
                        ClassName = match.Groups["class"].Value,
                        MethodName = match.Groups["method"].Value,
                        FileName = match.Groups["file"].Success ? match.Groups["file"].Value : null,
                        LineNumber = match.Groups["line"].Success ? int.Parse(match.Groups["line"].Value) : 0
                    });
                }
            }
            return Build(message, lines, false, tags, userCustomData);
        }

        /// <summary>
        /// No error-reporting service is reachable from here, so the message goes nowhere.
        /// </summary>
        public void Send(RaygunMessage raygunMessage)
        {
        }

        private static RaygunMessage Build(string message, List<RaygunErrorStackTraceLineMessage> stackTrace, bool isException,
            IList<string> tags, IDictionary userCustomData)
        {
            RaygunErrorMessage.OnPostProcessStackTrace?.Invoke(stackTrace, isException);
            return new RaygunMessage
            {
                Details = new RaygunMessageDetails
                {
                    Error = new RaygunErrorMessage { Message = message, StackTrace = stackTrace },
                    Tags = tags,
                    UserCustomData = userCustomData
                }
            };
        }
    }
}
