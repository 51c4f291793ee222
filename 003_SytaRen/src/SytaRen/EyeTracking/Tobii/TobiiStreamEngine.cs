/*
 * Connects to a Tobii eye tracker through the Stream Engine interop, keeps a worker thread polling
 * it, and turns its native callbacks into gaze and eye-position events raised on the Unity main
 * thread. The constructor creates the API context; Initialize (or the one-second retry in
 * CheckTrackerConnected) finds a device and starts the worker. The worker sets the display area,
 * subscribes to gaze and user-position streams, synchronizes clocks, then loops waiting for and
 * dispatching callbacks. Tracker-clock and system-clock offsets computed by CheckDeviceSystemClock
 * turn device microsecond timestamps into local DateTime values. Close stops and joins the worker
 * before destroying the device and API contexts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Tobii.StreamEngine;
using System.Threading;
using SytaRen.Utilities.Extensions;
using System.Text;
using SytaRen.Extensions;
using Extensions = SytaRen.Utilities.Extensions.LINQExtensions;
using SytaRen.Unity;
using Zenject;
using Interop = Tobii.StreamEngine.Interop;

namespace SytaRen.EyeTracking.Tobii
{
    public class TobiiStreamEngine : IEyeTracker, IInitializable
    {
        /// <summary>
        /// Clock offsets are recomputed at most this often; CheckDeviceSystemClock returns false
        /// early until the interval has passed.
        /// </summary>
        private const int TOBII_SYSTEMTIME_REFRESH_INTERVAL_SECONDS = 30;
        /// <summary>
        /// A DateTime tick is 100 ns, so one microsecond is 10 ticks; for example 2,500 µs becomes
        /// 25,000 ticks.
        /// </summary>
        private const int US_TO_TICKS = 10;
        private const double DEVICE_RECONNECT_GRACE_PERIOD_SECONDS = 2;

        private bool subscribed = false;
        private Thread workerThread;
        private VectorSmoother gazeSmoother;
        private IUnityRunner runner;
        /// <summary>
        /// Set by Close on the calling thread and read by every loop on the worker thread as its
        /// exit signal.
        /// </summary>
        private bool shutdownWorkerThread;
        private string serialNumber;
        private string model;
        /// <summary>
        /// Holding the callback delegates in fields keeps them reachable while the native side can
        /// call them; null also marks that stream as not subscribed.
        /// </summary>
        private tobii_user_position_guide_callback_t onUserPositionGuideDelegate;
        private Vector2 screenSizeMM;
        private Vector2 trackingSizeMM;
        private tobii_gaze_data_callback_t onGazeDataDelegate;
        /// <summary>
        /// Local time that corresponds to system-clock zero; adding a system timestamp in ticks
        /// gives its local DateTime.
        /// </summary>
        private DateTime systemTimeOffset;
        /// <summary>
        /// Local time that corresponds to tracker-clock zero, used the same way for gaze
        /// timestamps.
        /// </summary>
        private DateTime trackerTimeOffset;
        /// <summary>
        /// Next moment a clock resync is due; DateTime.MinValue forces an immediate sync.
        /// </summary>
        private DateTime resyncTime;
        private bool trackerNotFound;
        /// <summary>
        /// Shared between the callback thread, which appends, and GetTrackingStats, which reads;
        /// both take a lock on the list.
        /// </summary>
        private List<Gaze> receivedSamples;
        /// <summary>
        /// Raised by OnTrackerMeasured and consumed by the worker loop, which then reapplies the
        /// display area if the position changed.
        /// </summary>
        private bool newTrackerPosition;

        /// <summary>
        /// Tracker fractions of the last display area that was computed successfully; copied to
        /// lastAppliedDisplayConfig only once the device accepts it.
        /// </summary>
        private float[] lastProcessedDisplayConfig;
        private bool Running;
        private float[] lastAppliedDisplayConfig;

        /// <summary>
        /// Null until the first sample of each stream after (re)subscribing or reconnecting; the
        /// First values record that first sample's time.
        /// </summary>
        private DateTime? LastUserPositionTimestamp, LastGazeTimestamp;
        private DateTime FirstUserPositionTimestamp, FirstGazeTimestamp;


        [Inject] public SytaRen.Services.Configuration Configuration { get; set; }
        [Inject] public EventManager EventManager { private get; set; }
        [Inject] public SytaRen.Screen.Controller.IScreenController ScreenController { private get; set; }
        [Inject] public IErrorLogger Logger { private get; set; }
        [Inject] public DRASATORRaygun DRASATORRaygun { private get; set; }

        /// <summary>
        /// Null means no context exists; HasTracker treats a non-null deviceContext as a connected
        /// tracker.
        /// </summary>
        private IntPtr? apiContext = null;
        private IntPtr? deviceContext = null;

        /// <summary>
        /// Screen size in millimetres comes from pixels divided by pixels per centimetre, times 10;
        /// a 1920-pixel width at 96 dpi gives 1920 / (96 / 2.54) * 10 ≈ 508 mm.
        /// </summary>
        public TobiiStreamEngine(IUnityRunner runner)
        {
            Debug.LogFormat("Pixel {0},{1}", Camera.main.pixelWidth, Camera.main.pixelHeight);
            screenSizeMM = new Vector2(
                Camera.main.pixelWidth / (UnityEngine.Screen.dpi / 2.54f) * 10,
                Camera.main.pixelHeight / (UnityEngine.Screen.dpi / 2.54f) * 10
            );

            this.runner = runner;

            IntPtr api;
            // The API context is stored even when creation fails, since Assert only logs the error
            // and does not throw.
            tobii_error_t apiCreateResult = Interop.tobii_api_create(out api);
            Assert(apiCreateResult);
            apiContext = api;

            gazeSmoother = new VectorSmoother(5, 0.05f);
            receivedSamples = new List<Gaze>();
        }
        #region Public Methods
        /// <summary>
        /// Subscribes to tracker measurements before searching, so a later measurement can update
        /// the display area; CheckTrackerConnected then keeps retrying once per second until a
        /// device is found.
        /// </summary>
        public void Initialize()
        {
            UnityDebug.LogMethod();
            EventManager.SubscribeTo<float[]>(EventManager.Event.OnTrackerMeasured, OnTrackerMeasured);
            if (!FindTracker())
                EventManager.TriggerEvent(EventManager.Event.OnTrackerNotFound);

            CheckTrackerConnected();
        }

        /// <summary>
        /// Retries itself through the runner every second while no device exists and FindTracker
        /// keeps failing; it stops as soon as a device context is set.
        /// </summary>
        private void CheckTrackerConnected()
        {
            if (HasTracker()) return;
            if (!FindTracker())
                runner.RunInSeconds(() => CheckTrackerConnected(), 1);
        }

        /// <summary>
        /// Returns true on success or on an insufficient-license result, false on connection
        /// failure, and logs any other error before returning false.
        /// </summary>
        private bool SetDisplayArea(ref tobii_display_area_t da)
        {
            var daStatus = Interop.tobii_set_display_area(deviceContext.Value, ref da);
            Assert(daStatus);
            if (daStatus == tobii_error_t.TOBII_ERROR_NO_ERROR || daStatus == tobii_error_t.TOBII_ERROR_INSUFFICIENT_LICENSE)
                return true;
            else if (daStatus == tobii_error_t.TOBII_ERROR_CONNECTION_FAILED)
                return false;
            else
            {
                Logger.LogError("TobiiStreamEngine - Failure - tobii_set_display_area", daStatus.ToString());
                return false;
            }
        }

        public event Action<Eye?, Eye?> OnEyesReceived;
        public event Action<Gaze> OnGazeReceived;

        /// <summary>
        /// The worker is joined before the device is destroyed because its loop and final
        /// unsubscribe still use deviceContext.
        /// </summary>
        public void Close()
        {
            UnityDebug.LogMethod("Closing Stream");

            EventManager.UnSubscribeToAll(this);

            if (workerThread != null)
            {
                shutdownWorkerThread = true;
                workerThread.Join();
                workerThread = null;
            }
            if(deviceContext != null)
            {
                var result = Interop.tobii_device_destroy(deviceContext.Value);
                Assert(result);
            }
            if(apiContext != null)
            {
                var result = Interop.tobii_api_destroy(apiContext.Value);
                Assert(result);
            }
        }

        public ICalibrationController GetCalibrationController()
        {
            if (!HasTracker())
                return null;
            var clientCC = new ClientCalibrationController(runner);
            // The screen size is passed divided by 10, so the calibration receives centimetres
            // rather than millimetres.
            return new TobiiStreamEngineCalibration(apiContext.Value, deviceContext.Value, runner, clientCC, screenSizeMM / 10, EventManager, ScreenController);
        }

        public CalibrationType GetCalibrationType()
        {
            return CalibrationType.Optional;
        }

        public string GetModel()
        {
            return model;
        }

        public string GetSerialNumber()
        {
            return serialNumber;
        }

        /// <summary>
        /// Latency per sample is arrival time minus device timestamp in milliseconds; values are
        /// copied inside the lock and the statistics are computed outside it.
        /// </summary>
        public TrackingStats GetTrackingStats()
        {
            IEnumerable<double> samples;
            lock (receivedSamples)
            {
                if (receivedSamples == null || receivedSamples.IsEmpty())
                    return new TrackingStats();

                samples = receivedSamples.Select(g => (g.ArrivalTimeStamp - g.TimeStamp).TotalMilliseconds).ToList();
            }
            // A single sample has no spread, so min, max and average equal it and the deviation is
            // reported as 0.
            if (samples.Count() == 1)
                return new TrackingStats(samples.First(), samples.First(), samples.First(), 0);
            else
                return new TrackingStats(samples.Average(), samples.Min(), samples.Max(), samples.StdDev());
        }

        public bool IsTracking()
        {
            return HasTracker() && Running;
        }

        public bool HasTracker()
        {
            return deviceContext != null;
        }

        /// <summary>
        /// Replaces the list instead of clearing it, so samples still in a copied enumeration are
        /// not affected.
        /// </summary>
        public void ResetStats()
        {
            receivedSamples = new List<Gaze>();
        }

        #endregion

        /// <summary>
        /// Runs on the worker thread; event triggers and error reports are posted to the main
        /// thread through the runner.
        /// </summary>
        private void SubscribeToData()
        {
            // These defaults remain when a stream already had a delegate and no subscribe call was
            // made.
            tobii_error_t gaze_result = tobii_error_t.TOBII_ERROR_ALREADY_SUBSCRIBED;
            tobii_error_t position_result = tobii_error_t.TOBII_ERROR_ALREADY_SUBSCRIBED;
            if (onGazeDataDelegate == null)
            {
                onGazeDataDelegate = OnGazeData;
                LastGazeTimestamp = null;
                gaze_result = Interop.tobii_gaze_data_subscribe(deviceContext.Value, onGazeDataDelegate);
                Assert(gaze_result);
                // With an insufficient license the gaze stream is dropped at once and the app is
                // told the tracker is invalid, while position data may still subscribe.
                if (gaze_result == tobii_error_t.TOBII_ERROR_INSUFFICIENT_LICENSE)
                {
                    Interop.tobii_gaze_data_unsubscribe(deviceContext.Value);
                    onGazeDataDelegate = null;
                    Debug.LogWarningFormat("No application key stored in build.");
                    runner.RunOnMain(() => EventManager.TriggerEvent(EventManager.Event.OnTrackerInvalid));
                }
                else if (gaze_result != tobii_error_t.TOBII_ERROR_NO_ERROR && gaze_result != tobii_error_t.TOBII_ERROR_ALREADY_SUBSCRIBED)
                {
                    onGazeDataDelegate = null;
                }
            }
            if (onUserPositionGuideDelegate == null)
            {
                onUserPositionGuideDelegate = OnUserPositionGuide;
                LastUserPositionTimestamp = null;
                position_result = Interop.tobii_user_position_guide_subscribe(deviceContext.Value, onUserPositionGuideDelegate);
                // A failing position-guide subscription is treated as a missing tracker and raises
                // OnTrackerNotFound on the main thread.
                if (position_result != tobii_error_t.TOBII_ERROR_NO_ERROR)
                {
                    Debug.LogWarningFormat("Unable to subscribe to User Position Guide, treating as tracker not found. Response = " + position_result);
                    UnsubscribeToData();
                    runner.RunOnMain(() => EventManager.TriggerEvent(EventManager.Event.OnTrackerNotFound));
                }
            }

            // Subscription counts as done if at least one stream is active; each stream that did
            // not subscribe is reported with its error code.
            if (onUserPositionGuideDelegate != null || onGazeDataDelegate != null)
            {
                if (onGazeDataDelegate == null)
                {
                    runner.RunOnMain(() => DRASATORRaygun.SendRaygun("tobii_gaze_data_subscribe failed: " + gaze_result, false));
                }
                if (onUserPositionGuideDelegate == null)
                {
                    runner.RunOnMain(() => DRASATORRaygun.SendRaygun("tobii_user_position_guide_subscribe failed: " + position_result, false));
                }
                subscribed = true;
            }
        }

        /// <summary>
        /// Only calls into the device when marked subscribed and a device context exists, but
        /// always clears the subscribed flag.
        /// </summary>
        private void UnsubscribeToData()
        {
            tobii_error_t result = tobii_error_t.TOBII_ERROR_NO_ERROR;

            if (subscribed && deviceContext != null)
            {
                if (onGazeDataDelegate != null)
                {
                    result = Interop.tobii_gaze_data_unsubscribe(deviceContext.Value);
                    Assert(result);
                    onGazeDataDelegate = null;
                    LastGazeTimestamp = null;
                }
                if (onUserPositionGuideDelegate != null)
                {
                    result = Interop.tobii_user_position_guide_unsubscribe(deviceContext.Value);
                    Assert(result);
                    onUserPositionGuideDelegate = null;
                    LastUserPositionTimestamp = null;
                }
            }
            subscribed = false;
        }

        /// <summary>
        /// Worker thread body: display area first, then a blocking clock sync, then the polling
        /// loop until Close sets the shutdown flag.
        /// </summary>
        private void WaitForCallbacks()
        {
            SetDisplayAreaBlocking();

            UnityDebug.LogMethod("Synchronizing Clocks");
            // Resetting the resync time makes the first CheckDeviceSystemClock call perform a sync
            // instead of returning early.
            resyncTime = DateTime.MinValue;
            while (!shutdownWorkerThread && !CheckDeviceSystemClock())
                Thread.Sleep(1);



            // Running is set only after clocks are synced, so IsTracking stays false until
            // timestamps can be converted.
            Running = true;
            UnityDebug.LogMethod("Starting Data Polling");
            while (!shutdownWorkerThread)
            {
                try
                {
                    // Blocks until the device has data; processing the callbacks then calls
                    // OnGazeData and OnUserPositionGuide on this thread.
                    var result = Interop.tobii_wait_for_callbacks(new IntPtr[] { deviceContext.Value });
                    if (result == tobii_error_t.TOBII_ERROR_NO_ERROR)
                    {
                        result = Interop.tobii_device_process_callbacks(deviceContext.Value);
                        Assert(result);
                    }
                    // A connection failure from either the wait or the processing call enters the
                    // reconnect loop, which returns once reconnected or on shutdown.
                    if (result == tobii_error_t.TOBII_ERROR_CONNECTION_FAILED)
                    {
                        AttemptToReconnect();
                    }
                    if (!shutdownWorkerThread)
                    {
                        // Most calls return false right away; a real resync happens only every
                        // TOBII_SYSTEMTIME_REFRESH_INTERVAL_SECONDS.
                        CheckDeviceSystemClock();
                    }

                    if (newTrackerPosition)
                    {
                        newTrackerPosition = false;
                        if (Configuration.TRACKER_POSITION != null && Configuration.TRACKER_POSITION.Length == 2)
                        {

                            // The display area is reset only when the measured fractions differ
                            // from the ones last accepted by the device.
                            if (lastAppliedDisplayConfig[0] != Configuration.TRACKER_POSITION[0] || lastAppliedDisplayConfig[1] != Configuration.TRACKER_POSITION[1])
                            {
                                SetDisplayAreaBlocking();
                            }
                        }
                    }

                }
                catch (ThreadAbortException)
                {
                    return;
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
            UnityDebug.LogMethod("Stop");
            UnsubscribeToData();
        }

        /// <summary>
        /// Returns true when only one stream has delivered data for more than a second since its
        /// first sample, or when both have data and their latest timestamps are more than a second
        /// apart; for example user position at 10.0 s and gaze at 11.5 s gives 1.5 s and true.
        /// </summary>
        private bool CheckForCloggedStream()
        {
            if (LastUserPositionTimestamp.HasValue != LastGazeTimestamp.HasValue)
            {
                if (LastUserPositionTimestamp.HasValue)
                    return (LastUserPositionTimestamp.Value - FirstUserPositionTimestamp).TotalSeconds > 1;
                else
                    return (LastGazeTimestamp.Value - FirstGazeTimestamp).TotalSeconds > 1;
            }
            else if (LastUserPositionTimestamp.HasValue)
            {

                return Mathf.Abs((float)(LastUserPositionTimestamp.Value - LastGazeTimestamp.Value).TotalSeconds) > 1;
            }
            return false;
        }

        /// <summary>
        /// Unsubscribes, then retries subscribing every millisecond until at least one stream is
        /// active.
        /// </summary>
        private void ResubscribeToData()
        {
            UnsubscribeToData();
            while (!subscribed)
            {
                Thread.Sleep(1);
                SubscribeToData();
            }
        }

        /// <summary>
        /// Streams are unsubscribed while the display area changes and resubscribed afterwards; if
        /// shutdown is requested first it returns without resubscribing.
        /// </summary>
        private void SetDisplayAreaBlocking()
        {
            tobii_error_t result;
            UnsubscribeToData();
            bool didLog = false;
            while (true)
            {
                if (shutdownWorkerThread)
                    return;
                // The pending flag is cleared here because this loop already reads the latest
                // TRACKER_POSITION.
                if (newTrackerPosition)
                {
                    newTrackerPosition = false;
                }
                // If no valid two-value tracker position exists, nothing is sent and the loop
                // sleeps and tries again.
                if (FractionsToDisplayArea(Configuration.TRACKER_POSITION, out var da))
                {
                    result = Interop.tobii_set_display_area(deviceContext.Value, ref da);

                    if (result == tobii_error_t.TOBII_ERROR_NO_ERROR || result == tobii_error_t.TOBII_ERROR_INSUFFICIENT_LICENSE)
                    {
                        // Success or an insufficient-license result both count as applied, and the
                        // processed fractions become the applied ones.
                        lastAppliedDisplayConfig = lastProcessedDisplayConfig;
                        break;
                    }
                    if (result == tobii_error_t.TOBII_ERROR_CONNECTION_FAILED)
                    {
                        //continue endlessly while tracker cannot be found
                    }
                    else
                    {
                        // Other errors are logged once per call, on the main thread, with the
                        // fractions and the computed sizes that produced them.
                        if (!didLog)
                        {
                            runner.RunOnMain(() => Logger.LogError(
                                string.Format("TobiiStreamEngine - Failure - tobii_set_display_area\nLeft {0}/1, Right {1}/1, ScreenWidth {2}mm, TrackingWidth {3}mm", 
                                    Configuration.TRACKER_POSITION[0], Configuration.TRACKER_POSITION[1], screenSizeMM.x, trackingSizeMM.x), result.ToString()));
                            didLog = true;
                        }
                    }
                }
                Thread.Sleep(1);
            }
            while (!subscribed)
            {
                Thread.Sleep(1);
                SubscribeToData();
            }
        }

        /// <summary>
        /// Marks tracking stopped and announces the lost connection, then retries until the device
        /// reconnects or shutdown is requested.
        /// </summary>
        private void AttemptToReconnect()
        {
            Running = false;
            runner.RunOnMain(() => EventManager.TriggerEvent(EventManager.Event.OnTrackerConnectionLost));

            while (!shutdownWorkerThread)
            {
                var result = Interop.tobii_device_reconnect(deviceContext.Value);

                switch (result)
                {
                    // Internal, parameter, callback-in-progress and firmware-upgrade results wait
                    // a second before retrying; a failed connection waits 100 ms; any other result
                    // retries at once.
                    case tobii_error_t.TOBII_ERROR_INTERNAL:
                    case tobii_error_t.TOBII_ERROR_INVALID_PARAMETER:
                    case tobii_error_t.TOBII_ERROR_CALLBACK_IN_PROGRESS:
                    case tobii_error_t.TOBII_ERROR_FIRMWARE_UPGRADE_IN_PROGRESS:
                        Thread.Sleep(1000);
                        break;
                    case tobii_error_t.TOBII_ERROR_CONNECTION_FAILED:
                        Thread.Sleep(100);
                        break;
                    case tobii_error_t.TOBII_ERROR_NO_ERROR:
                        Running = true;
                        // Clearing the last timestamps makes the next samples of each stream
                        // record fresh first timestamps after the gap.
                        LastGazeTimestamp = null;
                        LastUserPositionTimestamp = null;
                        runner.RunOnMain(() => EventManager.TriggerEvent(EventManager.Event.OnTrackerConnectionRestored));
                        return;
                }
            }
        }

        /// <summary>
        /// Returns true only after a completed sync; it returns false when no sync is due yet, on
        /// internal or license errors, and on any other failure.
        /// </summary>
        private bool CheckDeviceSystemClock()
        {
            var now = DateTime.Now;
            if (now < resyncTime)
                return false;

            var status = Interop.tobii_update_timesync(deviceContext.Value);
            if (status == tobii_error_t.TOBII_ERROR_INTERNAL)
                return false;

            Assert(status);

            var data = new tobii_timesync_data_t();
            status = Interop.tobii_timesync(deviceContext.Value, out data);
            var later = DateTime.Now;

            if (status == tobii_error_t.TOBII_ERROR_INSUFFICIENT_LICENSE)
                return false;
            Assert (status);
            if (status != tobii_error_t.TOBII_ERROR_NO_ERROR)
                return false;

            // The device reports a system window around its tracker reading; the midpoint is taken
            // as the reading's time, so a 400 µs window adds 200 µs to tracker_us.
            var uncertainty_us = data.system_end_us - data.system_start_us;
            UnityEngine.Debug.LogWarningFormat("StreamEngine - Tracker timestamp uncertaincy {0} μs", uncertainty_us);
            var sample_us = data.tracker_us + uncertainty_us / 2;

            // Subtracting the tracker time from the local time just after the call gives the local
            // time of tracker zero.
            trackerTimeOffset = later.AddTicks(-sample_us * US_TO_TICKS);

            status = Interop.tobii_system_clock(apiContext.Value, out var system_us);
            later = DateTime.Now;
            Assert(status);

            if (status != tobii_error_t.TOBII_ERROR_NO_ERROR)
                return false;

            // Same method for the system clock: local time right after the call minus system
            // microseconds in ticks.
            systemTimeOffset = later.AddTicks(-system_us * US_TO_TICKS);
            // The next resync is scheduled from the time this check started, not from when it
            // finished.
            resyncTime = now.AddSeconds(TOBII_SYSTEMTIME_REFRESH_INTERVAL_SECONDS);

            UnityDebug.LogMethod(systemTimeOffset);
            return true;
        }

        /// <summary>
        /// Called on the worker thread during callback processing; the sample is stored under lock
        /// and the event is raised on the main thread.
        /// </summary>
        private void OnGazeData(ref tobii_gaze_data_t gaze_data, IntPtr user_data)
        {
            try
            {
                Gaze gaze = ConvertGaze(gaze_data);
                if (gaze != null)
                {
                    lock (receivedSamples)
                        receivedSamples.Add(gaze);
                    runner.RunOnMain(() => {
                        OnGazeReceived?.Invoke(gaze);
                    });
                }
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }

        /// <summary>
        /// Only records the new fractions and sets a flag; the worker thread applies them on its
        /// next loop pass.
        /// </summary>
        private void OnTrackerMeasured(MonoBehaviour mono, float[] payload)
        {
            Configuration.TRACKER_POSITION = payload;
            newTrackerPosition = true;
        }


        /// <summary>
        /// Turns two tracker position fractions into a display area; for example 0.2 and 0.8 give a
        /// width of 184.5 / 0.6 = 307.5 mm, a height of 307.5 / (16/9) ≈ 173 mm on a 16:9 screen,
        /// and an offset of 0 because the midpoint is centred.
        /// </summary>
        private bool FractionsToDisplayArea(float[] values, out tobii_display_area_t da)
        {
            if (values == null || values.Length != 2)
            {
                da = new tobii_display_area_t();
                return false;
            }
            float screenAspectRatio = (float)UnityEngine.Screen.width / (float)UnityEngine.Screen.height;
            float trackingBBY = 184.5f;
            float lineSeparationWidth = trackingBBY / (values[1] - values[0]);
            float lineSeparationHeight = lineSeparationWidth / screenAspectRatio;
            // These sizes are also read by the error log in SetDisplayAreaBlocking.
            trackingSizeMM.x = lineSeparationWidth;
            trackingSizeMM.y = lineSeparationHeight;
            // Offset is the midpoint's distance from centre times the width; 0.3 and 0.9 give a
            // midpoint of 0.6, so 0.1 * 307.5 = 30.75 mm.
            float middle = (values[0] + values[1]) / 2 - .5f;
            float offset = lineSeparationWidth * middle;

            var status = Interop.tobii_get_geometry_mounting(deviceContext.Value, out var mounting);
            Assert(status);
            status = Interop.tobii_calculate_display_area_basic(deviceContext.Value, lineSeparationWidth, lineSeparationHeight, offset, ref mounting, out da);
            Assert(status);
            if (status == tobii_error_t.TOBII_ERROR_NO_ERROR)
            {
                lastProcessedDisplayConfig = new float[] { values[0], values[1] };
            }

            return status == tobii_error_t.TOBII_ERROR_NO_ERROR;
        }

        private void OnUserPositionGuide(ref tobii_user_position_guide_t data, IntPtr user_data)
        {
            // User-position samples carry system-clock timestamps, so they use the system offset
            // rather than the tracker offset.
            var timestamp = ConvertSystemTimeStamp(data.timestamp_us);
            // A null last timestamp marks the first sample since subscribing or reconnecting.
            if(LastUserPositionTimestamp == null)
            {
                FirstUserPositionTimestamp = timestamp;
            }
            LastUserPositionTimestamp = timestamp;
            var leftEyeData = CreateEyeData(data.left_position_validity, ref data.left_position_normalized_xyz, ref timestamp);
            var rightEyeData = CreateEyeData(data.right_position_validity, ref data.right_position_normalized_xyz, ref timestamp);
            if (leftEyeData != null || rightEyeData != null)
            {
                runner.RunOnMain(() => OnEyesReceived?.Invoke(leftEyeData, rightEyeData));
            }
        }

        /// <summary>
        /// Only valid positions produce an eye; x and y are mirrored as 1 minus the normalized
        /// value, for example x 0.3 becomes 0.7, and depth is fixed at 1.
        /// </summary>
        private Eye? CreateEyeData(tobii_validity_t validity, ref TobiiVector3 position, ref DateTime timestamp)
        {
            if (validity == tobii_validity_t.TOBII_VALIDITY_VALID)
            {
                return new Eye(1 - position.x, 1 - position.y, 1, timestamp);
            }
            return null;
        }

        /// <summary>
        /// Returns null when neither eye has a valid gaze point; one valid eye is used alone, and
        /// two are averaged, for example (0.4, 0.5) and (0.6, 0.7) give (0.5, 0.6).
        /// </summary>
        private Gaze ConvertGaze(tobii_gaze_data_t gaze_data)
        {
            Vector2? screenPosition = null;

            var screenLeft = GetGazePoint(gaze_data.left);
            var screenRight = GetGazePoint(gaze_data.right);

            if (screenLeft != null && screenRight != null)
            {
                screenPosition = (screenLeft + screenRight) / 2;
            }
            else if (screenLeft != null || screenRight != null)
            {
                screenPosition = screenLeft ?? screenRight;
            }
            else
            {
                return null;
            }
            var timestamp = ConvertTrackerTimeStamp(gaze_data.timestamp_tracker_us);

            if (LastGazeTimestamp == null)
            {
                FirstGazeTimestamp = timestamp;
            }
            LastGazeTimestamp = timestamp;

            // Only the combined point is smoothed; the per-eye points in the Gaze stay as
            // received.
            screenPosition = gazeSmoother.AddPoint(screenPosition.Value);

            // The arrival time is the local time now, which GetTrackingStats compares with the
            // converted device timestamp.
            var newGaze = new Gaze(screenPosition.Value, screenLeft, screenRight, timestamp, System.DateTime.Now, true);
            newGaze.LeftPupilSize = GetPupilDiameter(gaze_data.left);
            newGaze.RightPupilSize = GetPupilDiameter(gaze_data.right);
            return newGaze;
        }

        private DateTime ConvertSystemTimeStamp(long systemTimeUS)
        {
            return systemTimeOffset.AddTicks(systemTimeUS * US_TO_TICKS);
        }
        private DateTime ConvertTrackerTimeStamp(long systemTimeUS)
        {
            return trackerTimeOffset.AddTicks(systemTimeUS * US_TO_TICKS);
        }

        private Vector2? GetGazePoint(tobii_gaze_data_eye_t eye)
        {
            return (eye.gaze_point_validity.IsValid()) ? (Vector2?)ConvertVector(eye.gaze_point_on_display_normalized_xy) : null;
        }
        private float? GetPupilDiameter(tobii_gaze_data_eye_t eye)
        {
            return (eye.pupil_validity.IsValid()) ? (float?)eye.pupil_diameter_mm : null;
        }
        /// <summary>
        /// Flips the vertical axis so a normalized y of 0.2 becomes 0.8.
        /// </summary>
        private Vector2 ConvertVector(TobiiVector2 position)
        {
            return new Vector2(position.x, 1 - position.y);
        }

        /// <summary>
        /// Opens the first listed device, stores the license key on it, reads its info, picks its
        /// highest output frequency and starts the worker thread.
        /// </summary>
        private bool FindTracker()
        {
            IntPtr devicePtr;
            var status = Interop.tobii_enumerate_local_device_urls(apiContext.Value, out List<string> urls);
            Assert(status);
            // The not-found message is logged only once, since trackerNotFound is set and never
            // reset.
            if (urls.Count == 0)
            {
                if (!trackerNotFound)
                {
                    trackerNotFound = true;
                    Debug.Log("Error: No device found");
                }
                return false;
            }
            Debug.Log(urls.BuildString("\n"));

            string APPLICATION_KEY = Encoding.Unicode.GetString(Configuration.TOBII_APPLICATION_KEY);
            var licenses = new List<tobii_license_validation_result_t>();
            status = Interop.tobii_device_create_ex(apiContext.Value, urls[0], Interop.tobii_field_of_use_t.TOBII_FIELD_OF_USE_STORE_OR_TRANSFER_TRUE, new string[] { APPLICATION_KEY }, licenses, out devicePtr);
            if (status == tobii_error_t.TOBII_ERROR_NO_ERROR)
            {
                status = Interop.tobii_license_key_store(devicePtr, Configuration.TOBII_APPLICATION_KEY);
            }
            if (status != tobii_error_t.TOBII_ERROR_NO_ERROR)
            {
                if (!trackerNotFound)
                {
                    trackerNotFound = true;
                    Debug.Log("Error: Device in list but not responding: " + status);
                }
                return false;
            }

            status = Interop.tobii_get_device_info(devicePtr, out var info);
            Assert(status);
            serialNumber = info.serial_number;
            model = info.model;

            // The device context is set before the worker starts, because the worker and
            // HasTracker rely on it.
            deviceContext = devicePtr;

            var frequencies = new List<float>();
            status = Interop.tobii_enumerate_output_frequencies(devicePtr, (float hz, IntPtr _) =>
            {
                frequencies.Add(hz);
                Debug.LogFormat("Frequency: {0} hz", hz);
            });
            Assert(status);

            // The highest reported frequency is chosen, for example 90 out of 30, 60 and 90 Hz;
            // with no reported frequencies the device default stays.
            if (frequencies.Count > 0)
            {
                status = Interop.tobii_set_output_frequency(devicePtr, frequencies.Max());
                Assert(status);
            }

            workerThread = new Thread(WaitForCallbacks);
            workerThread.Start();

            return true;
        }
        /// <summary>
        /// Logs any non-success status as an error and returns without throwing, so callers
        /// continue and check the status themselves when needed.
        /// </summary>
        private void Assert(tobii_error_t status)
        {
            if (status != tobii_error_t.TOBII_ERROR_NO_ERROR)
                UnityEngine.Debug.LogErrorFormat("Tobii Error: {0}", status);
        }
        
    }
}
