/*
 * Carries one gaze sample in either normalized or pixel coordinates, with raw per-eye coordinates,
 * optional pupil sizes, and capture and arrival timestamps. Pixel coordinates are derived lazily
 * from normalized ones on first read. TrackingStats holds delay statistics.
 */
using System;
using UnityEngine;

namespace SytaRen.EyeTracking
{
	public class Gaze
	{
		/// <summary>
		/// The constructor sets exactly one of coords and normCoords. coords is filled in and
		/// cached the first time Coordinates is read.
		/// </summary>
		private Vector2? coords = null;
		private Vector2? normCoords = null;

        public DateTime TimeStamp { get; set; }
        public DateTime ArrivalTimeStamp { get; set; }
		public float? LeftPupilSize { get; set; }
		public float? RightPupilSize { get; set; }
		
		public Vector2? LeftRawCoords { get; set; }
		public Vector2? RightRawCoords { get; set; }

        public Vector2 Coordinates
        {
            get
            {
                if (!coords.HasValue)
                {
                    // Uses the screen size at first access: (0.5, 0.5) at 1280x720 gives (640,
                    // 360). Later screen changes don't alter the cached value.
                    coords = new Vector2(normCoords.Value.x * UnityEngine.Screen.width, normCoords.Value.y * UnityEngine.Screen.height);
                }

                return coords.Value;
            }
        }

        public Gaze(Vector2 coords, Vector2? leftCoords, Vector2? rightCoords, DateTime timestamp, DateTime arrivalTime, bool normalized)
		{
			TimeStamp = timestamp;
            ArrivalTimeStamp = arrivalTime;
			// Pupil sizes start unset and are filled only through the setters.
			LeftPupilSize = null;
			RightPupilSize = null;

			LeftRawCoords = leftCoords;
			RightRawCoords = rightCoords;

            if (normalized)
            {
                normCoords = coords;
            }
            else
            {
                this.coords = coords;
            }
        }

		public override string ToString()
		{
			return string.Format("Gaze(time={0}, coords=[{1},{2}], pupilLeft={3}, pupilRight={4})", TimeStamp.ToShortTimeString(), Coordinates.x, Coordinates.y, LeftPupilSize, RightPupilSize );
		}
	}

    public struct TrackingStats
    {
        public double AverageDelay { get; private set; }
        public double MinimumDelay { get; private set; }
        public double MaximumDelay { get; private set; }
        public double StdDev { get; private set; }

        public TrackingStats(double averageDelay, double minimumDelay, double maximumDelay, double stdDev)
        {
            // Assigning a default value first makes the struct definitely assigned. C# requires
            // this before auto-property setters can be called in a struct constructor.
            this = new TrackingStats();
            AverageDelay = averageDelay;
            MinimumDelay = minimumDelay;
            MaximumDelay = maximumDelay;
            StdDev = stdDev;
        }
    }
}
