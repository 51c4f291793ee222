using System;
using SytaRen.TransferModel.Session;
using UnityEngine;

namespace SytaRen.EyeTracking
{
    /// <summary>
    /// Follows the steps of a calibration; the result is null when no result was computed.
    /// </summary>
    public interface ICalibrationListener
    {
        void OnCalibrationStarted();

        void OnCalibrationPointMoving(Vector2 destination, float movingTime);

        void OnCalibrationSampleStart(Vector2 screenPos, int index, Action onDone);

        void OnCalibrationSampleEnd(int index);

        void OnCalibrationEnd();

        void OnCalibrationResult(CalibrationResult result);
    }
}
