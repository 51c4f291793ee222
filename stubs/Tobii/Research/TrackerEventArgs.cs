// Stands in for the event arguments of the Tobii Pro SDK's eye-tracker events (Tobii.Research),
// other than gaze data.
using System;

namespace Tobii.Research
{
    public class CalibrationModeEnteredEventArgs : EventArgs
    {
    }

    public class CalibrationModeLeftEventArgs : EventArgs
    {
    }

    public class ConnectionLostEventArgs : EventArgs
    {
    }

    public class ConnectionRestoredEventArgs : EventArgs
    {
    }

    public class EventErrorEventArgs : EventArgs
    {
    }

    public class DisplayAreaEventArgs : EventArgs
    {
        public DisplayAreaEventArgs(DisplayArea displayArea)
        {
            DisplayArea = displayArea;
        }

        public DisplayArea DisplayArea { get; }
    }

    /// <summary>
    /// The SDK's version also carries the request and device time stamps; only the response time
    /// stamp is kept here.
    /// </summary>
    public class TimeSynchronizationReferenceEventArgs : EventArgs
    {
        public TimeSynchronizationReferenceEventArgs(long systemResponseTimeStamp)
        {
            SystemResponseTimeStamp = systemResponseTimeStamp;
        }

        public long SystemResponseTimeStamp { get; }
    }
}
