/*
 * Implements both the tracker and its calibration controller without hardware: it reports no
 * tracker and no tracking, returns fixed model and serial text, and answers a calibration request
 * with a fixed successful result after a short delay. Because HasTracker is false, GazeHandler's
 * Update does nothing with it.
 */
using System;
using Zenject;
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using SytaRen.Unity;
using SytaRen.Extensions;
using SytaRen.TransferModel.Basic;
using SytaRen.TransferModel.Session;

namespace SytaRen.EyeTracking.Tobii
{
public class NoEyeTracker : IEyeTracker, ICalibrationController
  {

    [Inject]
    private IUnityRunner runner;  // Allow us to run things after given elapsed time.

    public event Action<Eye?, Eye?> OnEyesReceived;
    public event Action<Gaze> OnGazeReceived;
    public bool IsCalibrating { get; private set; }

    public void Close()
    {
    }

    public ICalibrationController GetCalibrationController()
    {
      return this;
    }

    public CalibrationType GetCalibrationType()
    {
      return CalibrationType.External;
    }

    public string GetModel()
    {
      return "No Eye Tracker";
    }

    public string GetSerialNumber()
    {
      return "No Serial Number";
    }

    public TrackingStats GetTrackingStats()
    {
      return new TrackingStats();
    }

    bool IEyeTracker.HasTracker()
    {
      return false;
    }

    bool IEyeTracker.IsTracking()
    {
      return false;
    }

    public void RecalibratePoints(IEnumerable<Vector2> redoPoints)
    {
    }

    public void ResetStats()
    {
    }

    public bool StartCalibration(int numPoints, ICalibrationListener listener)
    {
      // The result is built 0.1 seconds later, after IsCalibrating has already been set true
      // below, so callers see calibration in progress until the listener runs.
      runner.RunInSeconds(() => {
        CalibrationResult calibResult;
        calibResult = new CalibrationResult();
        // Eight points at the corners and edge midpoints of a normalized 0.1 to 0.9 frame, each
        // with a fixed accuracy value.
        calibResult.PointAccuracies = new CalibrationResult.Point[] {
          new CalibrationResult.Point(new JsonVector2(0.1f, 0.1f), 2.9f),
          new CalibrationResult.Point(new JsonVector2(0.9f, 0.1f), 3.0f),
          new CalibrationResult.Point(new JsonVector2(0.9f, 0.9f), 3.0f),
          new CalibrationResult.Point(new JsonVector2(0.1f, 0.9f), 3.0f),
          new CalibrationResult.Point(new JsonVector2(0.5f, 0.1f), 3.0f),
          new CalibrationResult.Point(new JsonVector2(0.9f, 0.5f), 3.0f),
          new CalibrationResult.Point(new JsonVector2(0.5f, 0.9f), 3.0f),
          new CalibrationResult.Point(new JsonVector2(0.1f, 0.5f), 3.0f)
        };
        calibResult.WasSuccess = true;
        calibResult.ScreenSize = new JsonVector2(320f, 240f);
        // Called only after the points and screen size are assigned.
        calibResult.RecalculateScore();
        IsCalibrating = false;
        // IsCalibrating is cleared before the listener is notified, so the listener already sees
        // calibration finished.
        listener.OnCalibrationResult(calibResult);
      }, 0.1f);
      IsCalibrating = true;
      return true;
    }
  }
}
