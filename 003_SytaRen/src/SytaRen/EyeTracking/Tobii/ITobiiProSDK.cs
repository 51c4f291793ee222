/*
 * Exposes a Tobii Research tracker through one interface, with calibration points passed as Unity
 * Vector2 values instead of the SDK's own point type.
 */
using System;
using Tobii.Research;
using UnityEngine;

namespace SytaRen.EyeTracking.Tobii
{
    /// <summary>
    /// A Tobii Pro eye tracker as the program uses it: connection, licence, display area,
    /// calibration, time stamps and the tracker's events.
    /// </summary>
    public interface ITobiiProSDK
    {
        event TobiiEvent<GazeDataEventArgs> GazeDataReceived;

        event TobiiEvent<ConnectionLostEventArgs> ConnectionLost;

        event TobiiEvent<ConnectionRestoredEventArgs> ConnectionRestored;

        event TobiiEvent<DisplayAreaEventArgs> DisplayAreaChanged;

        bool CheckTrackerConnected();

        bool HasFoundTracker();

        void Close();

        string GetSerialNumber();

        string GetModel();

        DisplayArea GetDisplayArea();

        bool SetDisplayArea(DisplayArea displayArea);

        void RefreshTime();

        DateTime TimeStampToDateTime(long systemTimeStamp);

        bool HasAppliedLicenses();

        bool TryApplyLicenses(LicenseKey key);

        /// <summary>
        /// Calibration follows the Tobii Research order: enter calibration mode, collect data for
        /// each point, compute and apply, then leave the mode.
        /// </summary>
        bool EnterCalibrationMode();

        bool LeaveCalibrationMode();

        CalibrationStatus CollectData(Vector2 positionOnDisplayArea);

        CalibrationResult ComputeAndApply();

        /// <summary>
        /// Removes the data collected at a point, so that point can be collected again.
        /// </summary>
        void DiscardCalibrationData(Vector2 positionOnDisplayArea);
    }
}
