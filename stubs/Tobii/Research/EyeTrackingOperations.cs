// Stands in for EyeTrackingOperations of the Tobii Pro SDK (Tobii.Research). No eye-tracker device
// can be reached here, so the search finds none; the system clock is the machine's own.
using System.Collections.Generic;
using System.Diagnostics;

namespace Tobii.Research
{
    public static class EyeTrackingOperations
    {
        public static EyeTrackerCollection FindAllEyeTrackers()
        {
            return new EyeTrackerCollection(new List<IEyeTracker>());
        }

        /// <summary>
        /// Microseconds of the machine's monotonic clock.
        /// </summary>
        public static long GetSystemTimeStamp()
        {
            return Stopwatch.GetElapsedTime(0).Ticks / 10;
        }
    }
}
