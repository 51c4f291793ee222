/*
 * Holds one eye sample in normalized coordinates, with pupil size and timestamp, and converts
 * between normalized and pixel coordinates of the main camera.
 */
using System;
using UnityEngine;

namespace SytaRen.EyeTracking
{
	public struct Eye
	{
	    public DateTime TimeStamp { get; private set; }
		public Vector2 Normalized { get; private set; }
		/// <summary>
		/// Recomputed on each read from the camera's current pixel size.
		/// </summary>
		public Vector2 Coordinates { get { return GetRelativeToScreenSpace(Normalized); } }
		public float PupilSize { get; private set; }

		public Eye(float normX, float normY, float pupilSize, DateTime timestamp)
		{
            Normalized = new Vector2(normX, normY);
            PupilSize = pupilSize;
            TimeStamp = timestamp;
		}

        /// <summary>
        /// With a 1920x1080 camera, (0.5, 0.25) maps to (960, 270). Needs a camera tagged
        /// MainCamera.
        /// </summary>
        public static Vector2 GetRelativeToScreenSpace(Vector2 normalized)
        {
            return new Vector2(normalized.x * Camera.main.pixelWidth, normalized.y * Camera.main.pixelHeight);
        }

        public static Vector2 GetScreenSpaceToRelative(Vector2 coordinates)
        {
             return new Vector2( coordinates.x/ Camera.main.pixelWidth, coordinates.y / Camera.main.pixelHeight);
        }
        
        public override string ToString()
        {
        	return string.Format("Eye(time={0}, norm={1}, pupilSize={2})", TimeStamp.ToShortTimeString(), Normalized, PupilSize);
        }
	}
}
