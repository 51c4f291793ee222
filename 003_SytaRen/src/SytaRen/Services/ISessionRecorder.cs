using SytaRen.TransferModel.Session;

namespace SytaRen.Services
{
    /// <summary>
    /// Records reading sessions, with or without eye tracking.
    /// </summary>
    public interface ISessionRecorder
    {
        bool UseEyeTracking { get; set; }

        CalibrationResult Calibration { get; }
    }
}
