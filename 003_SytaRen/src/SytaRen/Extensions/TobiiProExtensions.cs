/*
 * Converts Tobii Pro SDK points to Unity and JSON vector types and back, and turns a device
 * calibration result into the program's CalibrationResult. For each calibration point it measures
 * how far the valid gaze samples lay from the target in normalized display coordinates and scales
 * that to centimeters by the display width. The result then computes its score, which decides
 * success together with the device status.
 */
using System.Collections.Generic;
using System.Linq;
using SytaRen.TransferModel.Basic;
using SytaRen.TransferModel.Session;
using SytaRen.Utilities.Extensions;
using Tobii.Research;
using UnityEngine;
using CalibrationResult = SytaRen.TransferModel.Session.CalibrationResult;

namespace SytaRen.Extensions
{
    public static class TobiiProExtensions
    {
        public static Vector2 ToVector(this NormalizedPoint2D p)
        {
            return new Vector2(p.X, p.Y);
        }

        public static JsonVector2 ToJsonVector(this NormalizedPoint2D p)
        {
            return new JsonVector2(p.X, p.Y);
        }


        public static Vector3 ToVector(this Point3D p)
        {
            return new Vector3(p.X, p.Y, p.Z);
        }

        public static Point3D ToTobii(this Vector3 v)
        {
            return new Point3D(v.x, v.y, v.z);
        }


        public static CalibrationResult ToAbstraction(this Tobii.Research.CalibrationResult calibrationResult, DisplayArea displayArea)
        {
            // Display area dimensions are in millimeters, so dividing by 10 gives centimeters.
            var screenWidthCm = displayArea.Width / 10f;

            var pointAccuracies = calibrationResult.CalibrationPoints.Select(p => p.ToAbstraction(screenWidthCm)).ToArray();

            var result = new CalibrationResult()
            {
                PointAccuracies = pointAccuracies,
                ScreenSize = new JsonVector2(displayArea.Width/10f, displayArea.Height/10f)
            };

            result.RecalculateScore();

            // Success needs both the device's Success status and a score not approximately zero.
            result.WasSuccess = calibrationResult.Status == CalibrationStatus.Success && !Mathf.Approximately(result.Score, 0.0f);
            
            return result;
        }

        public static CalibrationResult.Point ToAbstraction(this CalibrationPoint p, float screenWidthCm)
        {
            var distance = p.CalibrationSamples.AverageDistance(p.PositionOnDisplayArea);
            // The normalized distance is scaled by the display width whatever its direction; 0.01
            // on a 52 cm wide display gives 0.52 cm.
            var distanceCm = distance * screenWidthCm;
            return new CalibrationResult.Point(p.PositionOnDisplayArea.ToJsonVector(), distanceCm);
        }

        private static float AverageDistance(this ICollection<CalibrationSample> samples, NormalizedPoint2D target)
        {
            // Both eyes of every sample are averaged together, skipping eyes whose data is not
            // valid and used.
            var allEyes = samples.SelectMany(s => new[] { s.LeftEye, s.RightEye })
                .Where(e => e.Validity == CalibrationEyeValidity.ValidAndUsed);
            return allEyes.AverageSafe(e => Vector2.Distance(e.PositionOnDisplayArea.ToVector(), target.ToVector()), float.MaxValue);
        }
    }
}
