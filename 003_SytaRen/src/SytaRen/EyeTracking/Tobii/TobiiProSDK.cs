/*
 * Wraps the Tobii Pro Research SDK for one eye tracker. It finds the first connected tracker,
 * retrying every two seconds, applies a license, runs screen-based calibration and re-raises the
 * tracker's events to subscribers. Tracker events arrive on the SDK's thread and pass through the
 * SafeInvoke handlers; these throttle connection and display-area events per name with
 * CanSendEvent and call each subscriber inside its own try block. A zero point, refreshed every
 * two seconds and on time-sync events, converts SDK microsecond timestamps into local DateTime
 * values. Subscriptions are dropped before a license is applied and restored only on success, and
 * Close clears licenses and terminates the native SDK.
 */
using SytaRen.Unity;
using SytaRen.Utilities.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using Tobii.Research;
using UnityEngine;
using Zenject;
using Debug = UnityEngine.Debug;

namespace SytaRen.EyeTracking.Tobii
{
    using IEyeTracker = global::Tobii.Research.IEyeTracker;
    public class TobiiProSDK : ITobiiProSDK
    {
        /// <summary>
        /// Seconds between clock refreshes, between tracker searches, and between allowed repeats
        /// of a throttled event.
        /// </summary>
        public const float REFRESH_TIME_INTERVAL = 2;

        /// <summary>
        /// When true, a Debug.Log line is written before each SDK call.
        /// </summary>
        private static bool LOG_SDK_CALLS = false;

        // global
        private IUnityRunner runner;

        // tracker
        private EyeTrackerCollection trackers;
        /// <summary>
        /// Only the first tracker found is used, and null means no tracker; the getters and setters
        /// check this field through HasFoundTracker.
        /// </summary>
        private IEyeTracker tracker;
        /// <summary>
        /// A new instance is created by each EnterCalibrationMode and is not cleared on leaving, so
        /// the other calibration calls keep working on the last session object.
        /// </summary>
        private ScreenBasedCalibration calibration;
        /// <summary>
        /// Maps each event name to the time that event was last let through. It is locked because
        /// both SDK threads and CheckTrackerConnected reach it.
        /// </summary>
        private Dictionary<string, DateTime> lastSentEvent;

        // license
        private bool appliedLicense;

        // send DateTime from time stamp properly
        private DateTime zeroDateTime;

        /// <summary>
        /// Set by injection after construction; the GetDisplayArea and TryApplyLicenses error paths
        /// report through it.
        /// </summary>
        [Inject]
        public IErrorLogger ExceptionLogger { private get; set; }



        public TobiiProSDK(IUnityRunner runner)
        {
            this.runner = runner;

            lastSentEvent = new Dictionary<string, DateTime>();
            appliedLicense = false;

            // The refresh runs once immediately and then every REFRESH_TIME_INTERVAL seconds. Each
            // refresh does nothing until a tracker is found, so zeroDateTime keeps its default
            // until then, and no tracker is searched for until CheckTrackerConnected runs.
            RefreshTime();
            runner.RunEverySeconds(RefreshTime, REFRESH_TIME_INTERVAL);
        }



        // TRACKER API

        /// <summary>
        /// Check if tracker is connected
        /// </summary>
        public bool HasFoundTracker()
        {
            return (tracker != null);
        }

        /// <summary>
        /// Call each tobii operation before Close.
        /// All are required
        /// - ClearAppliedLicenses
        /// </summary>
        public void Close()
        {
            // Handlers are removed before licenses are cleared, and the SDK is terminated whether
            // or not a tracker was found.
            if (HasFoundTracker())
            {
                UnsubscribeToTracker(tracker);
                ClearAppliedLicenses();
            }

            KillTobiiSDK();

            appliedLicense = false;
            tracker = null;
        }

        /// <summary>
        /// This is needed, so the next object to load the library Tobii.Research.Mono,
        /// can load the tobii interoperator library (example: new Tobii.Research.Mono),
        /// otherwise we get a crash DllNotFound "InteropDll" from EyeTrackerInteropLib.
        /// 
        /// Tobii Interop Dll control cs is Tobii.Research.TobiiProInterop.InteropNativeMethods
        ///     To find it take the Tobii.Research.Mono.dll library,
        ///     and do a Reflection on this assembly search for "InteropNativeMethods"
        ///     see documentation details under "Tobii Eye Tracker SDK\Reference\Documentation\Artifacts\Tobii.Research.Mono.xml"
        ///     
        /// Warning: This still crashes when we try to unload the Tobii.Research.Mono library,
        ///     the file stays locked until we restart the application, so on Applicaiton
        ///     exit we need to kill this thread with Process.GetCurrentProcess().Kill()
        ///     search for the use of "Process.GetCurrentProcess().Kill()" in our project.
        /// </summary>
        private void KillTobiiSDK()
        {
            if (LOG_SDK_CALLS)
                Debug.Log($"Tobii Pro SDK: Terminating Tobii SDK thread");

            // Reaches a non-public static Terminate method by reflection. GetType and GetMethod
            // return null when a name does not match, which makes the calls that follow throw.
            var assembly = AppDomain.CurrentDomain.Load("Tobii.Research.Mono");
            var type = assembly.GetType("Tobii.Research.TobiiProInterop.InteropNativeMethods");
            const System.Reflection.BindingFlags staticNonPublic = System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic;
            var method = type.GetMethod("Terminate", staticNonPublic);
            method.Invoke(type, null);
        }

        /// <summary>
        /// IEyeTracker.Address
        /// </summary>
        public Uri GetAddress()
        {
            // This getter and the other tracker getters return null when no tracker is held.
            if (HasFoundTracker())
            {
                if (LOG_SDK_CALLS) Debug.Log("Tobii Pro SDK: IEyeTracker.Address");
                return tracker.Address;
            }
            return null;
        }

        /// <summary>
        /// IEyeTracker.DeviceName
        /// </summary>
        public string GetDeviceName()
        {
            if (HasFoundTracker())
            {
                if (LOG_SDK_CALLS) Debug.Log("Tobii Pro SDK: IEyeTracker.DeviceName");
                return tracker.DeviceName;
            }
            return null;
        }

        /// <summary>
        /// IEyeTracker.SerialNumber
        /// </summary>
        public string GetSerialNumber()
        {
            try
            {
                if (HasFoundTracker())
                {
                    if (LOG_SDK_CALLS) Debug.Log("Tobii Pro SDK: IEyeTracker.SerialNumber");
                    return tracker.SerialNumber;
                }
            }
            catch (Exception e)
            {
                // Only this getter and GetDisplayArea catch SDK failures; the other getters let
                // exceptions reach the caller.
                Debug.LogWarningFormat(e.ToString());
            }
            return null;
        }

        /// <summary>
        /// IEyeTracker.Model
        /// </summary>
        public string GetModel()
        {
            if (HasFoundTracker())
            {
                if (LOG_SDK_CALLS) Debug.Log("Tobii Pro SDK: IEyeTracker.Model");
                return tracker.Model;
            }
            return null;
        }

        /// <summary>
        /// IEyeTracker.FirmwareVersion
        /// </summary>
        public string GetFirmwareVersion()
        {
            if (HasFoundTracker())
            {
                if (LOG_SDK_CALLS) Debug.Log("Tobii Pro SDK: IEyeTracker.FirmwareVersion");
                return tracker.FirmwareVersion;
            }
            return null;
        }

        /// <summary>
        /// IEyeTracker.GetDisplayArea()
        /// </summary>
        public DisplayArea GetDisplayArea()
        {
            if (HasFoundTracker())
            {
                try
                {
                    if (LOG_SDK_CALLS) Debug.Log("Tobii Pro SDK: IEyeTracker.GetDisplayArea()");
                    return tracker.GetDisplayArea();
                }
                catch (Exception e)
                {
                    // The failure is wrapped and reported through the injected logger, after which
                    // null is returned, as in the no-tracker case.
                    var exception = new NullReferenceException("Failed to get Tobii Display Area (handled)", e);
                    ExceptionLogger.LogException(exception);
                }
            }
            return null;
        }

        /// <summary>
        /// Update the local date time with the time stamps from the tracking system
        /// Do this from time to time to prevent clock drift, is done every 2 seconds
        /// </summary>
        public void RefreshTime()
        {
            if (HasFoundTracker())
            {
                // Local time is read just before the SDK timestamp so that both values describe
                // nearly the same instant.
                var localTime = DateTime.Now;
                var tobiiMicroSeconds = GetSystemTimeStamp();
                UpdateTimeConversion(localTime, tobiiMicroSeconds);
            }
        }

        /// <summary>
        /// Convert a system time stamp to DateTime with the same precision
        /// Note: time stamps have to make it to the UI-Thread 
        /// after tracking to get the correct time in milliseconds
        /// (difference is around 100ms)
        /// </summary>
        public DateTime TimeStampToDateTime(long systemTimeStamp)
        {
            // Example: a refresh that read an SDK time of 5,000,000 µs at local time T sets
            // zeroDateTime to T minus 5 s, so a timestamp of 6,500,000 converts to T plus 1.5 s.
            long ticks = MicroSecondsToTicks(systemTimeStamp);
            return zeroDateTime.AddTicks(ticks);
        }

        /// <summary>
        /// IEyeTrackerExtensions.TryApplyLicenses(key)
        /// 
        /// Must call this to start tracking.
        /// </summary>
        public bool HasAppliedLicenses()
        {
            return appliedLicense;
        }

        /// <summary>
        /// IEyeTrackerExtensions.TryApplyLicenses(key)
        /// 
        /// The key requires the specific tracker serial number and model
        /// 
        /// Must call this to start tracking.
        /// </summary>
        /// <returns>True if successfull</returns>
        public bool TryApplyLicenses(LicenseKey key)
        {
            // Without a tracker, no license is attempted and false is returned.
            if (HasFoundTracker())
            {
                // Handlers are dropped before the license call and re-added below only when
                // appliedLicense ends up true.
                UnsubscribeToTracker(tracker);

                if (LOG_SDK_CALLS) Debug.Log("Tobii Pro SDK: IEyeTracker.TryApplyLicenses");
                FailedLicenseCollection failedKeys = null;

                try
                {
                    var keys = new List<LicenseKey> { key };
                    var keyCollection = new LicenseCollection(keys);
                    // If this call throws, appliedLicense keeps its previous value.
                    appliedLicense = tracker.TryApplyLicenses(keyCollection, out failedKeys);
                }
                catch (InsufficientLicenseException exception)
                {
                    // Logs the tracker's current license level together with the exception; any
                    // failed keys the SDK filled in are then logged, one entry per key, with its
                    // validation result.
                    var maintenance = tracker as IEyeTrackerMaintenance;
                    var level = maintenance.GetLicenseLevel();
                    ExceptionLogger.LogError("InsufficientLicenseException", $"level: {level}\nException: {exception.ToString()}", LogType.Exception);

                    if (failedKeys != null && failedKeys.Count > 0)
                    {
                        var failMessage = failedKeys.BuildString(f => $"{f.LicenseKey}: {f.ValidationResult}");
                        ExceptionLogger.LogError(failedKeys.GetType().Name, failMessage);
                    }
                }

                // subscription needs to be done after applying license (GazeDataDelegate relies on License !_!).  
                if (appliedLicense)
                {
                    // subscribe again
                    SubscribeToTracker(tracker);
                }
                return appliedLicense;
            }
            return false;
        }

        /// <summary>
        /// IEyeTracker.ClearAppliedLicenses()
        /// 
        /// MUST be called before closing the program
        /// </summary>
        public void ClearAppliedLicenses()
        {
            try
            {
                if (HasFoundTracker())
                {
                    if (LOG_SDK_CALLS) Debug.Log("Tobii Pro SDK: IEyeTracker.ClearAppliedLicenses()");
                    tracker.ClearAppliedLicenses();
                    // The flag is reset only after the SDK call succeeds; on failure it stays as
                    // it was and the exception is logged as a warning.
                    appliedLicense = false;
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning(e.ToString());
            }
        }

        public bool CheckTrackerConnected()
        {
            // Searches only while no tracker is held, so once one is found, later calls return at
            // once. While none is found, every call schedules another attempt
            // REFRESH_TIME_INTERVAL seconds later.
            if (tracker == null)
            {
                if (LOG_SDK_CALLS) Debug.Log("Tobii Pro SDK: IEyeTracker.FindAllEyeTrackers()");
                trackers = EyeTrackingOperations.FindAllEyeTrackers();

                tracker = trackers.FirstOrDefault();
                if (tracker != null)
                {
                    Debug.LogFormat("(count={0}) [{1}]", trackers.Count,
                        trackers.BuildString(t => $"({t.SerialNumber}:{t.Model})")
                    );
                    SubscribeToTracker(tracker);
                    // Raised with a null sender and null args, as if the connection had come back.
                    // This also clears appliedLicense and opens the two-second throttle window for
                    // ConnectionRestored, so subscribers receive null event args here.
                    SafeInvokeConnRestored(null, null); // fake connection restored
                }
                else
                {
                    // try again in a bit
                    runner.RunInSeconds(() => CheckTrackerConnected(), REFRESH_TIME_INTERVAL);
                }
            }
            return HasFoundTracker();
        }

        public bool SetDisplayArea(DisplayArea displayArea)
        {
            // Returns true once the call has been made; SDK exceptions are not caught here.
            if (HasFoundTracker())
            {
                if (LOG_SDK_CALLS) Debug.Log("Tobii Pro SDK: IEyeTracker.SetDisplayArea()");
                tracker.SetDisplayArea(displayArea);
                return true;
            }
            return false;
        }

        public bool EnterCalibrationMode()
        {
            if (HasFoundTracker())
            {
                // Each entry gets a new calibration object; an invalid display area or a failed
                // connection gives false instead of an exception.
                calibration = new ScreenBasedCalibration(tracker);
                try
                {
                    if (LOG_SDK_CALLS) Debug.Log("Tobii Pro SDK: ScreenBasedCalibration.EnterCalibrationMode()");
                    calibration.EnterCalibrationMode();
                    return true;
                }
                catch (DisplayAreaNotValidException)
                {
                    return false;
                }
                catch (ConnectionFailedException)
                {
                    return false;
                }
            }
            return false;
        }

        public bool LeaveCalibrationMode()
        {
            if (calibration != null)
            {
                if (LOG_SDK_CALLS) Debug.Log("Tobii Pro SDK: ScreenBasedCalibration.LeaveCalibrationMode()");
                // Not being in calibration mode and an internal SDK error both give false.
                try
                {
                    calibration.LeaveCalibrationMode();
                    return true;
                }
                catch (NotInCalibrationModeException)
                {
                    return false;
                }
                catch (InternalErrorException)
                {
                    return false;
                }
            }
            return false;
        }

        public CalibrationStatus CollectData(Vector2 positionOnDisplayArea)
        {
            if (calibration != null)
            {
                if (LOG_SDK_CALLS) Debug.Log("Tobii Pro SDK: ScreenBasedCalibration.CollectData()");
                // The Vector2 is passed through unchanged as a normalized display-area point, with
                // no scaling here. Without a calibration session this method returns Failure.
                var position = new NormalizedPoint2D(positionOnDisplayArea.x, positionOnDisplayArea.y);
                return calibration.CollectData(position);
            }
            return CalibrationStatus.Failure;
        }

        public CalibrationResult ComputeAndApply()
        {
            if (calibration != null)
            {
                if (LOG_SDK_CALLS) Debug.Log("Tobii Pro SDK: ScreenBasedCalibration.ComputeAndApply()");
                try
                {
                    // A null result means either that no session exists or that the connection
                    // failed.
                    return calibration.ComputeAndApply();
                }
                catch (ConnectionFailedException)
                {
                    return null;
                }
            }
            return null;
        }

        public void DiscardCalibrationData(Vector2 positionOnDisplayArea)
        {
            if (calibration != null)
            {
                if (LOG_SDK_CALLS) Debug.Log("Tobii Pro SDK: ScreenBasedCalibration.DiscardData()");
                // Uses the same unscaled normalized mapping as CollectData, so the point must
                // match the one that was collected.
                var position = new NormalizedPoint2D(positionOnDisplayArea.x, positionOnDisplayArea.y);
                calibration.DiscardData(position);
            }
        }

        /// <summary>
        /// EyeTrace.GetSystemTimeStamp()
        /// Get the system time stamp from tobii API.
        /// </summary>
        /// <returns></returns>
        private long GetSystemTimeStamp()
        {
            if (LOG_SDK_CALLS) Debug.Log("Tobii Pro SDK: EyeTrackingOperations.GetSystemTimeStamp()");
            long systemTimeStamp = EyeTrackingOperations.GetSystemTimeStamp();
            return systemTimeStamp;
        }

        /// <summary>
        /// Convert system time stamp to local DateTime
        /// </summary>
        private void UpdateTimeConversion(DateTime localTime, long tobiiMicro)
        {
            long sessionTicksNow = MicroSecondsToTicks(tobiiMicro);
            // zeroDateTime is the local time at which the SDK clock read 0, and
            // TimeStampToDateTime adds later timestamps to it.
            zeroDateTime = localTime.AddTicks(-sessionTicksNow);
        }



        // EVENTS

        /// <summary>
        /// Subscribe to tracker events
        /// </summary>
        private void SubscribeToTracker(IEyeTracker tracker)
        {
            // Returns early on null, so callers can pass the tracker field before a tracker has
            // been found.
            if (tracker == null)
                return;

            if (LOG_SDK_CALLS) Debug.Log("Tobii Pro SDK: Subscribing to Events");
            // These handlers are the same method groups that UnsubscribeToTracker removes, so both
            // lists must name the same handlers for removal to match.
            tracker.GazeDataReceived              += SafeInvokeGazeDataReceived;
            tracker.EventErrorOccurred            += SafeInvokeErrorOccurred;
            tracker.CalibrationModeEntered        += SafeInvokeCalibEntered;
            tracker.CalibrationModeLeft           += SafeInvokeCalibLeft;
            tracker.ConnectionLost                += SafeInvokeConnLost;
            tracker.ConnectionRestored            += SafeInvokeConnRestored;
            tracker.DisplayAreaChanged            += SafeInvokeDisplayAreaChanged;
            tracker.TimeSynchronizationReferenceReceived += TimeSynchronizationReferenceReceived;
        }

        /// <summary>
        /// Unsubscribe from tracker events
        /// </summary>
        private void UnsubscribeToTracker(IEyeTracker tracker)
        {
            if (tracker == null)
                return;

            if (LOG_SDK_CALLS) Debug.Log("Tobii Pro SDK: Unsubscribing to Events");
            tracker.GazeDataReceived              -= SafeInvokeGazeDataReceived;
            tracker.EventErrorOccurred            -= SafeInvokeErrorOccurred;
            tracker.CalibrationModeEntered        -= SafeInvokeCalibEntered;
            tracker.CalibrationModeLeft           -= SafeInvokeCalibLeft;
            tracker.ConnectionLost                -= SafeInvokeConnLost;
            tracker.ConnectionRestored            -= SafeInvokeConnRestored;
            tracker.DisplayAreaChanged            -= SafeInvokeDisplayAreaChanged;
            tracker.TimeSynchronizationReferenceReceived -= TimeSynchronizationReferenceReceived;
        }



        // SAFE - TENTAR - CATCH 

        // these are captured from the tracker subscription, and are invoked on Tobii's
        // thread, therefore we need to catch everything, so we don't mess up the UI thread

        private void SafeInvokeConnLost(object sender, ConnectionLostEventArgs e)
        {
            // Connection-lost events repeated within REFRESH_TIME_INTERVAL seconds are dropped.
            if (CanSendEvent(nameof(ConnectionLost)))
                RaiseEvent(ConnectionLost, e);
        }

        private void SafeInvokeConnRestored(object sender, ConnectionRestoredEventArgs e)
        {
            if (CanSendEvent(nameof(ConnectionRestored)))
            {
                appliedLicense = false; // this forces the user to apply license again
                RaiseEvent(ConnectionRestored, e);
            }

        }

        private void SafeInvokeCalibLeft(object sender, CalibrationModeLeftEventArgs e)
        {
            // Calibration, error and gaze events bypass CanSendEvent, so every one of them is
            // forwarded.
            RaiseEvent(CalibrationModeLeft, e);
        }

        private void SafeInvokeCalibEntered(object sender, CalibrationModeEnteredEventArgs e)
        {
            RaiseEvent(CalibrationModeEntered, e);
        }

        private void SafeInvokeErrorOccurred(object sender, EventErrorEventArgs e)
        {
            RaiseEvent(EventErrorOccurred, e);
        }

        private void SafeInvokeGazeDataReceived(object sender, GazeDataEventArgs e)
        {
            RaiseEvent(GazeDataReceived, e);
        }

        private void SafeInvokeDisplayAreaChanged(object sender, DisplayAreaEventArgs e)
        {
            if (CanSendEvent(nameof(DisplayAreaChanged)))
                RaiseEvent(DisplayAreaChanged, e);
        }

        private void TimeSynchronizationReferenceReceived(object sender, TimeSynchronizationReferenceEventArgs e)
        {
            // Time-sync events also reset the zero point, pairing the SDK's response timestamp
            // with the current local time.
            UpdateTimeConversion(DateTime.Now, e.SystemResponseTimeStamp);
        }



        // EVENTS - TObii broacast

        public event TobiiEvent<GazeDataEventArgs> GazeDataReceived;
        public event TobiiEvent<EventErrorEventArgs> EventErrorOccurred;
        public event TobiiEvent<CalibrationModeEnteredEventArgs> CalibrationModeEntered;
        public event TobiiEvent<CalibrationModeLeftEventArgs> CalibrationModeLeft;
        public event TobiiEvent<ConnectionLostEventArgs> ConnectionLost;
        public event TobiiEvent<ConnectionRestoredEventArgs> ConnectionRestored;
        public event TobiiEvent<DisplayAreaEventArgs> DisplayAreaChanged;



        // EVENTS - catching events

        private void RaiseEvent<T>(TobiiEvent<T> eventHandler, T eventArgs) 
        {
            // Each subscriber is invoked separately, so one that throws does not stop the rest
            // from receiving the same args.
            if (eventHandler == null)
                return;

            TobiiEvent<T> lastInvocation = null;

            var invocationList = eventHandler.GetInvocationList();
            foreach (var invocation in invocationList)
            {
                try
                {
                    lastInvocation = (TobiiEvent<T>)invocation;
                    lastInvocation.Invoke(eventArgs);
                }
                catch (Exception)
                {
                    eventHandler -= lastInvocation;
                }
            }
        }

        private bool CanSendEvent(string key)
        {
            lock (lastSentEvent)
            {
                // Example: ConnectionLost at 0 s passes, at 1.5 s is dropped and at 2.5 s passes
                // again; the stored time moves only when an event passes.
                if (!lastSentEvent.ContainsKey(key) || SecondsSince(lastSentEvent[key]) > REFRESH_TIME_INTERVAL)
                {
                    lastSentEvent[key] = DateTime.Now;
                    return true;
                }
                return false;
            }
        }

        private double SecondsSince(DateTime time)
        {
            return (DateTime.Now - time).TotalSeconds;
        }



        // TIMESTAMP CONVERTION

        private long MicroSecondsToTicks(long microseconds)
        {
            // Example: 1,500 µs become 15,000 ticks, which is 1.5 ms.
            var ticks = microseconds * 10; // 10 ticks in a microsecond
            return ticks;
        }

    }
}
