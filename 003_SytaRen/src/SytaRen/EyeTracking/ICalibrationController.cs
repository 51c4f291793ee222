using System.Collections.Generic;
using UnityEngine;

namespace SytaRen.EyeTracking
{
    /// <summary>
    /// Runs a calibration and reports its steps to a listener.
    /// </summary>
    public interface ICalibrationController
    {
        bool IsCalibrating { get; }

        bool StartCalibration(int numPoints, ICalibrationListener listener);

        void RecalibratePoints(IEnumerable<Vector2> redoPoints);
    }
}
