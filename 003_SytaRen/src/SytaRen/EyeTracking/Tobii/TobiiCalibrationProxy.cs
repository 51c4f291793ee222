/*
 * Wraps a calibration controller, forwards each calibration event to an outer listener, and
 * collects Tobii data for each sample point on its own thread, recording a status per screen
 * position. StartCalibration must run first: it stores the outer listener, enters calibration mode
 * on the host, and only then starts the wrapped controller with this proxy as its listener. When a
 * result arrives, it is computed off the main thread. Points over the accuracy threshold,
 * including points that failed collection, trigger one recalibration through the wrapped
 * controller. Otherwise calibration mode is left and the graded result goes to the outer listener
 * on the main thread.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading;
using Tobii.Research;
using SytaRen.Unity;
using SytaRen.Utilities.Extensions;
using SytaRen.Extensions;
using SytaRen.TransferModel.Session;
using UnityEngine;
using CalibrationResult = SytaRen.TransferModel.Session.CalibrationResult;

namespace SytaRen.EyeTracking.Tobii
{
    public class TobiiCalibrationProxy : ICalibrationListener, ICalibrationController
    {
        /// <summary>
        /// Used by TooManyFailed: with 9 points and 5 successes, 5/9 ≈ 0.56 is below 2/3, so the
        /// result is marked failed.
        /// </summary>
        private static readonly float POINT_SUCCESS_FRACTION = 2f / 3f; // ( 2 / 3 are required to succeed--- as per Win% software )
        /// <summary>
        /// An accuracy strictly greater than this marks a point invalid; missed points are given
        /// float.MaxValue, so they always exceed it.
        /// </summary>
        private static readonly float POINT_ACCURACY_THRESHOLD = 3f;

        private ITobiiProSDK host;
        private IUnityRunner runner;
        private ICalibrationListener outer;
        private ICalibrationController controller;

        private bool hasRecalibrated;
        /// <summary>
        /// Keyed by screen position and written from collection threads, so writes and logging lock
        /// on the dictionary itself.
        /// </summary>
        private Dictionary<Vector2, CalibrationStatus> pointStatuses;

        public TobiiCalibrationProxy(ITobiiProSDK host, IUnityRunner runner, ICalibrationController controller)
        {
            this.host = host;
            this.runner = runner;
            this.controller = controller;
            pointStatuses = new Dictionary<Vector2, CalibrationStatus>();
            hasRecalibrated = false;
        }

        public void OnCalibrationStarted()
        {
            // Resetting here lets each new calibration run get its one recalibration pass.
            hasRecalibrated = false;
            outer.OnCalibrationStarted();
        }

        public void OnCalibrationPointMoving(Vector2 destination, float movingTime)
        {
            outer.OnCalibrationPointMoving(destination, movingTime);
        }

        public void OnCalibrationSampleStart(Vector2 screenPos , int index, Action onDone)
        {
            // Collection runs on a new thread while the outer listener is notified at once; onDone
            // goes to the outer listener and is not tied to collection finishing.
            Thread jobThread = new Thread(() => CollectDataAsync(screenPos));
            jobThread.Start();
            outer.OnCalibrationSampleStart(screenPos, index, onDone);
        }

        private void CollectDataAsync(Vector2 screenPos)
        {
            var pointStatus = host.CollectData(screenPos);
            lock (pointStatuses)
            {
                // Sampling the same position again overwrites its earlier status.
                pointStatuses[screenPos] = pointStatus;
            }
        }

        public void OnCalibrationSampleEnd(int index)
        {
            outer.OnCalibrationSampleEnd(index);
        }

        public void OnCalibrationEnd()
        {
            lock (pointStatuses)
            {
                UnityDebug.LogMethod(pointStatuses.BuildString(t => string.Format("[{0},{1}]: {2}", t.Key.x, t.Key.y, t.Value), "\n"));
            }
            outer.OnCalibrationEnd();
        }

        public void OnCalibrationResult(CalibrationResult isNull)
        {
            // The argument is ignored; the result is computed from the host on a worker thread.
            runner.GetMono().RunInThread(OnCalibrationResultAsync);
        }

        private void OnCalibrationResultAsync()
        {
            // If either caught exception occurs, this empty failed result survives, has no invalid
            // points, and goes straight to grading.
            CalibrationResult abstResult = new CalibrationResult()
            {
                WasSuccess = false,
                Score = 0f,
                PointAccuracies = new CalibrationResult.Point[0],
            };

            try
            {
                global::Tobii.Research.CalibrationResult result = host.ComputeAndApply();
                var displayArea = host.GetDisplayArea();
                abstResult = result.ToAbstraction(displayArea);
                Debug.LogFormat("Calibration Points:\n{0}", abstResult.PointAccuracies.BuildString(p => string.Format("{0} -> {1}", p.Coordinates, p.Accuracy), "\n"));

                // Add missed points
                var missedCalibrations = pointStatuses.Where(kv => kv.Value == CalibrationStatus.Failure && !abstResult.PointAccuracies.Any(a => a.Coordinates.Equals(kv.Key.ToJsonVector()))).
                    Select(kv => new CalibrationResult.Point(kv.Key.ToJsonVector(), float.MaxValue));
                // Union drops points equal to ones already present.
                abstResult.PointAccuracies = abstResult.PointAccuracies.Union(missedCalibrations).ToArray();
            }
            catch (System.IO.FileNotFoundException ex)
            {
                Debug.LogWarningFormat(ex.ToString());
            }
            catch (NotInCalibrationModeException ex)
            {
                Debug.LogWarningFormat(ex.ToString());
            }

            // Find any results not in spec
            var invalidPoints = InvalidCalibrationPoints(abstResult);

            // Only re-calibrate once to avoid infinite loops
            if (!hasRecalibrated && invalidPoints.Count() > 0)
            {
                var redoPoints = invalidPoints.Select(p => p.Coordinates.ToUnityVector());

                // Discard calibration data from bad points
                foreach (var v in redoPoints)
                {
                    host.DiscardCalibrationData(v);
                }

                // Calibrate the points again
                hasRecalibrated = true;
                // hasRecalibrated is set first, so the result of this second pass always goes to
                // the else branch.
                runner.RunOnMain(() => controller.RecalibratePoints(redoPoints));
            }
            else
            {
                // Exit calibration mode
                host.LeaveCalibrationMode();
                // With no statuses, TooManyFailed would compute 0/0 = NaN, and NaN < 2/3 is false,
                // so the empty case must be checked separately to fail.
                if (pointStatuses.Count == 0 || TooManyFailed())
                {
                    // Grading can only turn success into failure; otherwise WasSuccess stays as
                    // ToAbstraction produced it.
                    abstResult.WasSuccess = false;
                }

                // Grade the calibration
                runner.RunOnMain(() => outer.OnCalibrationResult(abstResult));
            }
        }

        private bool TooManyFailed()
        {
            int successCount = pointStatuses.Count(p => p.Value == CalibrationStatus.Success);
            float totalCount = pointStatuses.Count;
            return ((float)successCount / totalCount) < POINT_SUCCESS_FRACTION;
        }

        private IEnumerable<CalibrationResult.Point> InvalidCalibrationPoints(CalibrationResult abstResult)
        {
            return abstResult.PointAccuracies.Where(p => p.Accuracy > POINT_ACCURACY_THRESHOLD);
        }

        #region ICalibrationController interface

        public bool IsCalibrating { get { return controller.IsCalibrating; } }

        public bool StartCalibration(int numPoints, ICalibrationListener listener)
        {
            outer = listener;
            bool fullscreenMode = false;
            try
            {
                // An exception while entering calibration mode is logged and treated like a false
                // return, so the wrapped controller is never started.
                fullscreenMode = host.EnterCalibrationMode();
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogException(ex);
            }
            bool success = false;
            if(fullscreenMode)
            {
                success = controller.StartCalibration(numPoints, this);
            }
            return fullscreenMode && success;
        }

        public void RecalibratePoints(IEnumerable<Vector2> redoPoints)
        {
            // Recalibration is driven internally through the wrapped controller, not requested
            // through this proxy.
            throw new NotSupportedException();
        }

        #endregion
    }
}
