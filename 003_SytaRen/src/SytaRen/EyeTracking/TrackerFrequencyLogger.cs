using System;
using System.Collections.Generic;

namespace SytaRen.EyeTracking
{

  /// <summary>
  /// Helper class to log updates from eye trackers
  /// and offers a way to check their frequency.
  /// </summary>
  public class TrackerFrequencyLogger
  {
    private Queue<DateTime> events;
    /// <summary>
    /// Stored frequency is a count inside this window, so with one second it is samples per second.
    /// </summary>
    private static readonly float SECONDS_WINDOW = 1;

    public TrackerFrequencyLogger()
    {
      events = new Queue<DateTime>();
    }

    /// <summary>
    /// Logs a eye/gaze event received from eye tracker.
    /// </summary>
    /// <param name="time"></param>
    public void LogGazeEvent(DateTime time)
    {
      // Old entries are pruned only in GetFrequency, so the queue grows until that is called.
      events.Enqueue(time);
    }

    /// <summary>
    /// Gets the tracker update frequency within a 1-second window.
    /// </summary>
    /// <returns></returns>
    public float GetFrequency()
    {
      // The window is measured against DateTime.Now, so event timestamps must be on the same local
      // clock.
      var limit = DateTime.Now.AddSeconds(-SECONDS_WINDOW);
      while (events.Count > 0 && events.Peek() < limit)
      {
        events.Dequeue();
      }

      // For example, 60 events in the last second gives 60.
      return events.Count / SECONDS_WINDOW;
    }
  }
}
