// Stands in for the gaze data of the Tobii Pro SDK (Tobii.Research): one sample with both eyes'
// gaze point, pupil and gaze origin, each with its validity.
using System;

namespace Tobii.Research
{
    public enum Validity
    {
        Invalid,
        Valid,
    }

    /// <summary>
    /// The SDK's gaze data also carries a device time stamp; this stub keeps only the system time
    /// stamp.
    /// </summary>
    public class GazeDataEventArgs : EventArgs
    {
        public GazeDataEventArgs(EyeData leftEye, EyeData rightEye, long systemTimeStamp)
        {
            LeftEye = leftEye;
            RightEye = rightEye;
            SystemTimeStamp = systemTimeStamp;
        }

        public EyeData LeftEye { get; }
        public EyeData RightEye { get; }
        public long SystemTimeStamp { get; }
    }

    public class EyeData
    {
        public EyeData(GazePoint gazePoint, PupilData pupil, GazeOrigin gazeOrigin)
        {
            GazePoint = gazePoint;
            Pupil = pupil;
            GazeOrigin = gazeOrigin;
        }

        public GazePoint GazePoint { get; }
        public PupilData Pupil { get; }
        public GazeOrigin GazeOrigin { get; }
    }

    /// <summary>
    /// Unlike the SDK's gaze point, this one has no position in user coordinates.
    /// </summary>
    public class GazePoint
    {
        public GazePoint(NormalizedPoint2D positionOnDisplayArea, Validity validity)
        {
            PositionOnDisplayArea = positionOnDisplayArea;
            Validity = validity;
        }

        public NormalizedPoint2D PositionOnDisplayArea { get; }
        public Validity Validity { get; }
    }

    public class PupilData
    {
        public PupilData(float pupilDiameter, Validity validity)
        {
            PupilDiameter = pupilDiameter;
            Validity = validity;
        }

        public float PupilDiameter { get; }
        public Validity Validity { get; }
    }

    public class GazeOrigin
    {
        public GazeOrigin(Point3D positionInTrackBoxCoordinates, Validity validity)
        {
            PositionInTrackBoxCoordinates = positionInTrackBoxCoordinates;
            Validity = validity;
        }

        public Point3D PositionInTrackBoxCoordinates { get; }
        public Validity Validity { get; }
    }
}
