using System;
using System.Diagnostics;
using System.Linq;
using System.Collections.Generic;
using SytaRen.Unity;
using SytaRen.Utilities.Extensions;
using SytaRen.Extensions;
using SytaRen.TransferModel.Session;
using Newtonsoft.Json;
using System.Threading;
using SytaRen.Screen.Controller;
using SytaRen.Screen;
using SytaRen.Screen.Transition;
using UnityEngine;

using Debug = UnityEngine.Debug;
using Tobii.StreamEngine;

namespace SytaRen.EyeTracking.Tobii
{
    public class TobiiStreamEngineCalibration : ICalibrationListener, ICalibrationController
    {
        public TobiiStreamEngineCalibration(IntPtr apiContext, IntPtr deviceContext, IUnityRunner runner, ICalibrationController controller, Vector2 screenSizeCM, EventManager eventManager, IScreenController screenController)
        {
            this.apiContext = apiContext;
            this.deviceContext = deviceContext;
            this.runner = runner;
            this.controller = controller;
            pointPosition = new List<Vector2>(9);
            hasRecalibrated = false;
            this.screenSizeCM = screenSizeCM;
            this.EventManager = eventManager;
            this.ScreenController = screenController;
        }

        private enum CalibrationStatus
        {
            UnInitialized,
            Success,
            Failed,
        }

        private static readonly float POINT_SUCCESS_FRACTION = 2f / 3f; // ( 2 / 3 are required to succeed--- as per Win% software )
        private static readonly float POINT_ACCURACY_THRESHOLD = 3f; // (Unity) 3 degree rule
        private static readonly float POINT_DISCARD_THRESHOLD = 5f; // (Unity) 5 degree rule

        private IntPtr apiContext;
        private IntPtr deviceContext;
        private IUnityRunner runner;
        private ICalibrationController controller;
        private ICalibrationListener outer;
        private bool hasRecalibrated;
        private bool calibrationStopped = false;

        private Vector2 screenSizeCM;
        private List<Vector2> pointPosition;
        private Thread workerThread;
        private EventManager EventManager { get; set; }
        private IScreenController ScreenController { get; set; }

        public void OnCalibrationStarted()
        {
            pointPosition.Clear();
            hasRecalibrated = false;
            calibrationStopped = false;
            this.EventManager.SubscribeTo(EventManager.Event.OnTrackerConnectionLost, OnTrackerConnectionLost);
            outer.OnCalibrationStarted();
        }

        private void OnTrackerConnectionLost()
        {
            if (!calibrationStopped)
            {
                calibrationStopped = true;
                (controller as ClientCalibrationController).StopCalibration();
            }
        }

        public void OnCalibrationPointMoving(Vector2 destination, float movingTime)
        {
            outer.OnCalibrationPointMoving(destination, movingTime);
        }

        public void OnCalibrationSampleStart(Vector2 screenPos, int index, Action onDone)
        {
            pointPosition.Set(index, screenPos);
            outer.OnCalibrationSampleStart(screenPos, index, null);
            workerThread = runner.GetMono().RunInThread(() =>
            {
                return CollectDataAsync(screenPos);
            }, status =>
            {
                onDone?.Invoke();
            });
        }

        private CalibrationStatus CollectDataAsync(Vector2 screenPos)
        {
            Stopwatch sw = new Stopwatch();
            sw.Start();

            tobii_error_t status = Interop.tobii_calibration_collect_data_2d(deviceContext, screenPos.x, screenPos.y);
            UnityDebug.LogVariables(sw.ElapsedMilliseconds, status);
            if (status == tobii_error_t.TOBII_ERROR_NO_ERROR)
            {
                return CalibrationStatus.Success;
            }
            else
            {
                return CalibrationStatus.Failed;
            }
        }

        public void OnCalibrationSampleEnd(int index)
        {
            outer.OnCalibrationSampleEnd(index);
        }

        public void OnCalibrationEnd()
        {
            this.EventManager.UnSubscribeTo(EventManager.Event.OnTrackerConnectionLost, OnTrackerConnectionLost);
            outer.OnCalibrationEnd();
        }

        public void OnCalibrationResult(CalibrationResult isNull)
        {
            if (!calibrationStopped)
            {
                // Kick off a worker thread - ComputeAndApply takes a while.
                runner.GetMono().RunInThread(OnCalibrationResultAsync);
            }
            else
            {
                if (this.ScreenController.GetCurrentScreen() is GuiCalibration)
                {
                    Debug.Log("Securing GuiCalibration");
                    this.ScreenController.SecureScreen<GuiCalibration>(true, true, null);
                }
                else
                {
                    Debug.LogError("Current screen was " + this.ScreenController.GetCurrentScreen().name + " expected GuiCalibration");
                }
            }
        }

        private void OnCalibrationResultAsync()
        {
            tobii_error_t status = Interop.tobii_calibration_compute_and_apply(deviceContext);
            if (status == tobii_error_t.TOBII_ERROR_OPERATION_FAILED)
            {
                Debug.LogError("Calibration while disconnected.");
                runner.RunOnMain(() =>
                {
                    //prompt for continue
                    this.EventManager.TriggerEventNextFrame(EventManager.Event.OnTrackerConnectionLost);
                    this.EventManager.TriggerEventNextFrame(EventManager.Event.InvokeTransition, null,
                        ScreenTransition.CreatePushTransition<GuiCalibration>());
                });
                OnTrackerConnectionLost();
            }
            else
            {
                if (!Check(status)) return;
                tobii_display_area_t displayArea;
                status = Interop.tobii_get_display_area(deviceContext, out displayArea);
                if (!Check(status)) return;
                byte[] data;
                status = Interop.tobii_calibration_retrieve(deviceContext, out data);
                if (!Check(status)) return;

                List<tobii_calibration_point_data_t> pointDataList;
                status = Interop.tobii_calibration_parse(apiContext, data, out pointDataList);
                if (!Check(status)) return;

                CalibrationResult abstResult = pointDataList.ToAbstraction(displayArea, pointPosition.Count, screenSizeCM);

                List<Vector2> validPoints = abstResult.PointAccuracies.Select(p => p.Coordinates.ToUnityVector()).ToList();
                List<Vector2> driftPoints = pointPosition.Where(v => validPoints.All(p => (p - v).magnitude > 0.01f)).ToList();
                List<Vector2> poorPoints = InvalidCalibrationPoints(abstResult).ToList();

                List<Vector2> redoPoints = poorPoints.Union(driftPoints).ToList();

                // Only re-calibrate once to avoid infinite loops
                if (!hasRecalibrated && redoPoints.Count() > 0)
                {
                    RemovePoints(abstResult, redoPoints);

                    hasRecalibrated = true;
                    runner.RunOnMain(() => controller.RecalibratePoints(redoPoints));
                }
                else
                {
                    int numSuccess = (int)(pointPosition.Count * POINT_SUCCESS_FRACTION);
                    int numCompute = abstResult.PointAccuracies.Length;
                    if (numCompute < numSuccess)
                    {
                        abstResult.WasSuccess = false;
                    }
                    else
                    {
                        abstResult.WasSuccess = true;
                        var orderedPoints = abstResult.PointAccuracies.OrderByDescending(p => p.Accuracy).ToList();
                        var discard = orderedPoints.Where(p => p.Accuracy > POINT_DISCARD_THRESHOLD).
                            Take(numCompute - numSuccess).Select(p => p.Coordinates.ToUnityVector()).ToList();
                        RemovePoints(abstResult, discard);
                    }

                    // Exit calibration mode to prepare for new calibration point
                    status = Interop.tobii_calibration_stop(deviceContext);
                    Assert(status);

                    runner.RunOnMain(() => outer.OnCalibrationResult(abstResult));
                }

                // Debug & Trace
                UnityDebug.LogMethod(JsonConvert.SerializeObject(abstResult));
            }
        }

        private void RemovePoints(CalibrationResult abstResult, List<Vector2> toDiscard)
        {
            abstResult.PointAccuracies = abstResult.PointAccuracies.Where(p =>
                                    !toDiscard.Any(jv => Mathf.Approximately(jv.x, p.Coordinates.X) &&
                                    Mathf.Approximately(jv.y, p.Coordinates.Y))).ToArray();

            abstResult.RecalculateScore();

            // Tell Tobii about our changes
            foreach (var v in toDiscard)
            {
                var status = Interop.tobii_calibration_discard_data_2d(deviceContext, v.x, v.y);
                Assert(status);
            }

            var computeStatus = Interop.tobii_calibration_compute_and_apply(deviceContext);
            Assert(computeStatus);
        }

        private IEnumerable<Vector2> InvalidCalibrationPoints(CalibrationResult abstResult)
        {
            return abstResult.PointAccuracies.Where(p => p.Accuracy > POINT_ACCURACY_THRESHOLD).Select(p => p.Coordinates.ToUnityVector());
        }

        private bool Check(tobii_error_t status)
        {
            Assert(status);
            if (status == tobii_error_t.TOBII_ERROR_NO_ERROR)
            {
                return true;
            }
            // Exit calibration mode and grade an empty failed result, so the calibration is not
            // left waiting for one.
            Assert(Interop.tobii_calibration_stop(deviceContext));
            CalibrationResult failed = new CalibrationResult()
            {
                WasSuccess = false,
                Score = 0f,
                PointAccuracies = new CalibrationResult.Point[0],
            };
            runner.RunOnMain(() => outer.OnCalibrationResult(failed));
            return false;
        }

        private void Assert(tobii_error_t status)
        {
            if (status != tobii_error_t.TOBII_ERROR_NO_ERROR)
            {
#if UNITY_EDITOR
                Debug.LogErrorFormat("Tobii Error: {0}", status);
#else
                Debug.LogErrorFormat("Tobii Error: {0}", status);
#endif
            }
        }

        #region ICalibrationController interface

        public bool IsCalibrating { get { return controller.IsCalibrating; } }

        public bool StartCalibration(int numPoints, ICalibrationListener listener)
        {
            outer = listener;
            tobii_error_t status = Interop.tobii_calibration_start(deviceContext, tobii_enabled_eye_t.TOBII_ENABLED_EYE_BOTH);
            bool success = false;
            if (status == tobii_error_t.TOBII_ERROR_NO_ERROR)
            {
                success = controller.StartCalibration(numPoints, this);
            }
            return status == tobii_error_t.TOBII_ERROR_NO_ERROR && success;
        }

        public void RecalibratePoints(IEnumerable<Vector2> redoPoints)
        {
            throw new NotSupportedException();
        }

        #endregion ICalibrationController interface
    }
}
