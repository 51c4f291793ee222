// Stands in for the message classes of Raygun4Unity (Mindscape.Raygun4Unity.Messages), in the
// customised build the error reporter was written against: the stack trace is a List and a static
// hook post-processes each parsed trace.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Mindscape.Raygun4Unity.Messages
{
    public class RaygunMessage
    {
        public RaygunMessageDetails Details { get; set; }
    }

    public class RaygunMessageDetails
    {
        public RaygunErrorMessage Error { get; set; }

        public IList<string> Tags { get; set; }

        public IDictionary UserCustomData { get; set; }

        public string GroupingKey { get; set; }
    }

    public class RaygunErrorMessage
    {
        /// <summary>
        /// Called with every parsed stack trace and whether it came from an exception; the handler
        /// may rename or remove frames.
        /// </summary>
        public static Action<List<RaygunErrorStackTraceLineMessage>, bool> OnPostProcessStackTrace;

        public string Message { get; set; }

        public List<RaygunErrorStackTraceLineMessage> StackTrace { get; set; }
    }

    public class RaygunErrorStackTraceLineMessage
    {
        public int LineNumber { get; set; }

        public string ClassName { get; set; }

        public string FileName { get; set; }

        public string MethodName { get; set; }
    }
}
