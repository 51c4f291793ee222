using System;

namespace SytaRen.EyeTracking
{
    /// <summary>
    /// An eye tracker: sends the eyes and the gaze it receives, and gives its calibration.
    /// </summary>
    public interface IEyeTracker
    {
        event Action<Eye?, Eye?> OnEyesReceived;

        event Action<Gaze> OnGazeReceived;

        void Close();

        bool HasTracker();

        bool IsTracking();

        ICalibrationController GetCalibrationController();

        CalibrationType GetCalibrationType();

        string GetSerialNumber();

        string GetModel();

        TrackingStats GetTrackingStats();

        void ResetStats();
    }
}
