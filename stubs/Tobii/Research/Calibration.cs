// Stands in for the screen-based calibration of the Tobii Pro SDK (Tobii.Research). Calibrating
// takes the device, which cannot be reached here: entering calibration mode fails with
// ConnectionFailedException, so the calibration is never in calibration mode.
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Tobii.Research
{
    /// <summary>
    /// The SDK also reports success for the left or the right eye alone; this stub has only failure
    /// and success.
    /// </summary>
    public enum CalibrationStatus
    {
        Failure,
        Success,
    }

    public class ScreenBasedCalibration
    {
        private readonly IEyeTracker eyeTracker;

        public ScreenBasedCalibration(IEyeTracker eyeTracker)
        {
            this.eyeTracker = eyeTracker;
        }

        public void EnterCalibrationMode()
        {
            // Unlike the SDK, which puts a connected tracker into calibration mode, this always
            // throws, so none of the calls below ever runs in calibration mode.
            throw new ConnectionFailedException($"No connection to the eye tracker {eyeTracker.SerialNumber} to calibrate it.");
        }

        public void LeaveCalibrationMode()
        {
            throw new NotInCalibrationModeException();
        }

        public CalibrationStatus CollectData(NormalizedPoint2D point)
        {
            throw new NotInCalibrationModeException();
        }

        public void DiscardData(NormalizedPoint2D point)
        {
            throw new NotInCalibrationModeException();
        }

        public CalibrationResult ComputeAndApply()
        {
            throw new NotInCalibrationModeException();
        }
    }

    public class CalibrationResult
    {
        public CalibrationResult(CalibrationStatus status, CalibrationPointCollection calibrationPoints)
        {
            Status = status;
            CalibrationPoints = calibrationPoints;
        }

        public CalibrationStatus Status { get; }
        public CalibrationPointCollection CalibrationPoints { get; }
    }

    public class CalibrationPointCollection : ReadOnlyCollection<CalibrationPoint>
    {
        public CalibrationPointCollection(IList<CalibrationPoint> calibrationPoints)
            : base(calibrationPoints)
        {
        }
    }

    public class CalibrationPoint
    {
        public CalibrationPoint(NormalizedPoint2D positionOnDisplayArea, CalibrationSampleCollection calibrationSamples)
        {
            PositionOnDisplayArea = positionOnDisplayArea;
            CalibrationSamples = calibrationSamples;
        }

        public NormalizedPoint2D PositionOnDisplayArea { get; }
        public CalibrationSampleCollection CalibrationSamples { get; }
    }

    public class CalibrationSampleCollection : ReadOnlyCollection<CalibrationSample>
    {
        public CalibrationSampleCollection(IList<CalibrationSample> calibrationSamples)
            : base(calibrationSamples)
        {
        }
    }

    public class CalibrationSample
    {
        public CalibrationSample(CalibrationEyeData leftEye, CalibrationEyeData rightEye)
        {
            LeftEye = leftEye;
            RightEye = rightEye;
        }

        public CalibrationEyeData LeftEye { get; }
        public CalibrationEyeData RightEye { get; }
    }

    public enum CalibrationEyeValidity
    {
        ValidAndUsed
    }

    public class CalibrationEyeData
    {
        public CalibrationEyeData(NormalizedPoint2D positionOnDisplayArea)
        {
            PositionOnDisplayArea = positionOnDisplayArea;
        }

        public NormalizedPoint2D PositionOnDisplayArea { get; }

        /// <summary>Only the device marks an eye otherwise.</summary>
        public CalibrationEyeValidity Validity { get; } = CalibrationEyeValidity.ValidAndUsed;
    }
}
