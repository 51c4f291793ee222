// Stands in for IEyeTracker, IEyeTrackerMaintenance and EyeTrackerCollection of the Tobii Pro SDK
// (Tobii.Research): a connected eye tracker as the project uses it. The stand-in finds none.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Tobii.Research
{
    public interface IEyeTracker
    {
        Uri Address { get; }
        string DeviceName { get; }
        string SerialNumber { get; }
        string Model { get; }
        string FirmwareVersion { get; }

        event EventHandler<GazeDataEventArgs> GazeDataReceived;
        event EventHandler<EventErrorEventArgs> EventErrorOccurred;
        event EventHandler<CalibrationModeEnteredEventArgs> CalibrationModeEntered;
        event EventHandler<CalibrationModeLeftEventArgs> CalibrationModeLeft;
        event EventHandler<ConnectionLostEventArgs> ConnectionLost;
        event EventHandler<ConnectionRestoredEventArgs> ConnectionRestored;
        event EventHandler<DisplayAreaEventArgs> DisplayAreaChanged;
        event EventHandler<TimeSynchronizationReferenceEventArgs> TimeSynchronizationReferenceReceived;

        DisplayArea GetDisplayArea();
        void SetDisplayArea(DisplayArea displayArea);
        bool TryApplyLicenses(LicenseCollection licenses, out FailedLicenseCollection failedLicenses);
        void ClearAppliedLicenses();
    }

    public interface IEyeTrackerMaintenance
    {
        LicenseLevel GetLicenseLevel();
    }

    /// <summary>
    /// The callers name no level; they only print it.
    /// </summary>
    public enum LicenseLevel
    {
    }

    public class EyeTrackerCollection : ReadOnlyCollection<IEyeTracker>
    {
        public EyeTrackerCollection(IList<IEyeTracker> eyeTrackers)
            : base(eyeTrackers)
        {
        }
    }
}
