/*
 * Wraps a Tobii Pro eye tracker behind IEyeTracker. Initialize makes sure the Windows tracker
 * service is running, creates the SDK wrapper, attaches its gaze and connection handlers, builds
 * the calibration proxy and applies the stored license. Each gaze sample has its valid eyes
 * averaged, its Y flipped, and is smoothed, timestamped and raised through OnGazeReceived, while
 * per-eye gaze origins go out through OnEyesReceived; the gaze samples are also kept for latency
 * statistics. The display area is checked after a license is applied or a tracker position is
 * measured. It is then either saved to Configuration as screen fractions or rebuilt from those
 * fractions and written back to the tracker, with event and configuration writes mostly posted
 * through Runner.RunOnMain.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.ServiceProcess;
using SytaRen.Extensions;
using SytaRen.TransferModel.Meta;
using SytaRen.Unity;
using static SytaRen.Utilities.Extensions.LINQExtensions;
using Tobii.Research;
using UnityEngine;
using Zenject;
using SmartLocalization;
using SytaRen.Screen.Transition;
using SytaRen.Screen;
using SytaRen.Services;

namespace SytaRen.EyeTracking.Tobii
{
    /// <summary>
    /// Dependencies are property-injected by Zenject, and Initialize runs through Zenject's
    /// IInitializable hook after injection, so the constructor must not touch any injected member.
    /// </summary>
    public class TobiiEyeTracker : IEyeTracker, IInitializable
    {
        /// <summary>
        /// Name handed to ServiceController and reused in every log and error message about the
        /// service.
        /// </summary>
        private const string SERVICE_NAME = "Tobii Service";

        [Inject]
        public EventManager EventManager { private get; set; }

        [Inject]
        public IErrorLogger ExceptionLogger { private get; set; }

        [Inject]
        public IToast Toast { private get; set; }

        [Inject]
        public Configuration Configuration { private get; set; }

        [Inject]
        public Tracking Tracking { private get; set; }

        [Inject]
        public IUnityRunner Runner { private get; set; }

        public event Action<Eye?, Eye?> OnEyesReceived;
        public event Action<Gaze> OnGazeReceived;

        /// <summary>
        /// tobiipro stays null if Initialize throws before the SDK is created, and calibration
        /// stays null until setup gets past the SDK, so Close, HasTracker and
        /// GetCalibrationController can meet null here.
        /// </summary>
        private ITobiiProSDK tobiipro                   = null;
        private VectorSmoother gazeSmoother             = null;
        private TobiiCalibrationProxy calibration       = null;

        /// <summary>
        /// Holds the samples that reach ValidateTimestamps, for GetTrackingStats only; the adding
        /// side and the reading side both lock on the list itself.
        /// </summary>
        private List<Gaze> receivedSamples				= null;
		/// <summary>
		/// Set by the connection-lost callback and cleared on restore, so HasTracker and IsTracking
		/// report false while the link is down even though a tracker was found earlier.
		/// </summary>
		private bool trackerDisconnected				= false;
		
		public TobiiEyeTracker() 
		{
			// Created once, before any gaze callback can arrive; OnGazeDataReceived passes every
			// averaged gaze point through it.
			gazeSmoother = new VectorSmoother(5, .05f);
		}

		public void Close()
        {
			if (tobiipro != null)
				tobiipro.Close();
        }

        public ICalibrationController GetCalibrationController()
        {
            return calibration;
        }

        public void Initialize()
        {
            EventManager.SubscribeTo(EventManager.Event.OnTrackerMeasured, OnTrackerMeasured);
            EventManager.SubscribeTo(EventManager.Event.OnStudentLoggedIn, StudentLoggedIn);
            // The sample list must exist before gaze delivery starts, because ValidateTimestamps
            // locks on it.
            ResetStats();
            
			try
			{
				// The result is ignored here: a stopped or missing service is only logged, and SDK
				// creation is still attempted.
				ValidateTobiiService();

                tobiipro = new TobiiProSDK(Runner) { ExceptionLogger = ExceptionLogger };
                bool trackerFound = tobiipro.CheckTrackerConnected();
                Debug.LogFormat("TobiiPro TrackerFound = {0}", trackerFound);
                // A missing tracker is announced on the main thread, but setup continues, so the
                // handlers and the calibration proxy exist even without a tracker.
                if (!trackerFound)
                    Runner.RunOnMain(() => EventManager.TriggerEvent(EventManager.Event.OnTrackerNotFound));

                tobiipro.GazeDataReceived 			+= OnGazeDataReceived;
                tobiipro.ConnectionLost 			+= OnConnectionLost;
                tobiipro.ConnectionRestored 		+= OnConnectionRestored;
				tobiipro.DisplayAreaChanged 		+= OnDisplayAreaChanged;

				ClientCalibrationController controller = new ClientCalibrationController(Runner);
                calibration = new TobiiCalibrationProxy(tobiipro, Runner, controller);

				// Runs last, after the handlers are attached; a successful license starts the
				// display area check.
				TryApplyApplicationKey();
			}
			catch (Exception e)
			{
				// Any setup failure is only logged, and fields not assigned by then stay null.
				Debug.LogException(e);
			}
		}

		/// <summary>
		/// Returns true when the service was not Stopped, or was started and reached Running within
		/// the timeout; each caught failure is logged and yields false.
		/// </summary>
		private bool ValidateTobiiService()
		{
			try
			{
				ServiceController serviceController = new ServiceController(SERVICE_NAME);
				UnityDebug.LogMethod(serviceController.Status);
                // Only a Stopped service is started; any other status, pending ones included,
                // counts as success.
                if (serviceController.Status == ServiceControllerStatus.Stopped)
                {
                    serviceController.Start();
                    
                    // Throws a timeout exception if the service is not Running within 10 s.
                    serviceController.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(10));
                    Debug.LogFormat("Started windows service '{0}'", SERVICE_NAME);
                }
                return true;
            }
			// Off Windows the service controller throws PlatformNotSupportedException instead.
			catch (Exception e) when (e is InvalidOperationException || e is PlatformNotSupportedException)
			{
                Debug.LogWarningFormat("Not allowed to handle services.");
                // Sent to the error logger as a warning, so it is recorded without counting as an
                // error.
                ExceptionLogger.LogError(
                    "TobiiServiceStartFailed",
                    string.Format("Attempted to start the {0} but didn't have sufficient system privileges.", SERVICE_NAME),
                    LogType.Warning
                );
            }
			catch (NullReferenceException)
			{
				Debug.LogWarningFormat("Unable to find '{0}' windows service.", SERVICE_NAME);
				ExceptionLogger.LogError("TobiiServiceNotFound", string.Format("Unable to find '{0}' windows service.", SERVICE_NAME), LogType.Warning);
            }
			catch (System.ServiceProcess.TimeoutException)
			{
				// A timeout goes only to the Unity log, not to the error logger.
				Debug.LogWarningFormat("Windows service '{0}' did not start in time.", SERVICE_NAME);
			}
            return false;
        }

        private void OnConnected(bool success)
        {
            if (success)
            {
                CheckDisplayArea();
            }
        }

		public bool HasTracker()
		{
            // HasTracker and IsTracking use the same test: the SDK exists, it has found a tracker,
            // and no connection loss has occurred since the last restore.
            return tobiipro != null && tobiipro.HasFoundTracker() && !trackerDisconnected;
		}

		public bool IsTracking()
		{
            return tobiipro != null && tobiipro.HasFoundTracker() && !trackerDisconnected;
        }

        public CalibrationType GetCalibrationType()
        {
            return CalibrationType.Optional;
        }

        public string GetSerialNumber()
        {
            // Returns null rather than querying the SDK when no connected tracker is available;
            // GetModel follows the same rule.
            if (HasTracker())
                return tobiipro.GetSerialNumber();
            else
                return null;
        }

        public string GetModel()
        {
            if (HasTracker())
                return tobiipro.GetModel();
            else
                return null;
        }

        public void ResetStats()
        {
            receivedSamples = new List<Gaze>();
        }

        /// <summary>
        /// Latency is arrival time minus device timestamp, in milliseconds, per sample; for
        /// differences of 10, 20 and 30 ms this gives average 20, min 10 and max 30, with the
        /// spread taken from StdDev.
        /// </summary>
        public TrackingStats GetTrackingStats()
        {
            IEnumerable<double> timestamp_differences;
            lock (receivedSamples)
            {
                // No samples yields a default TrackingStats.
                if (receivedSamples == null || receivedSamples.IsEmpty())
                    return new TrackingStats();

                // ToList copies the values inside the lock, so the aggregation below runs without
                // blocking the gaze callback and without the list changing underneath it.
                timestamp_differences =
                    receivedSamples.Select(g => (g.ArrivalTimeStamp - g.TimeStamp).TotalMilliseconds).ToList();
            }

            // A single sample gets a spread of zero directly instead of going through StdDev.
            if (timestamp_differences.Count() == 1)
            {
                return new TrackingStats(timestamp_differences.First(), timestamp_differences.First(), timestamp_differences.First(), 0);
            }

            return new TrackingStats(
                timestamp_differences.Average(),
                timestamp_differences.Min(),
                timestamp_differences.Max(),
                timestamp_differences.StdDev()
            );
        }

        private void StudentLoggedIn()
        {
            // The service check runs again on each login, and a localized toast appears when the
            // service could not be confirmed running.
            if (!ValidateTobiiService())
            {
                Toast.Show(LanguageManager.Instance.GetTextValue("tobii.error.servicenotfound"), true);
            }
        }

		private void CheckDisplayArea()
		{
            // Runs the check off the main thread; exceptions go to the error logger.
            Runner.GetMono().RunInThread(CheckDisplayAreaAsync, ExceptionLogger.LogException);
        }

        /// <summary>
        /// A valid area reported by the tracker is saved as screen fractions, but only when no
        /// position is stored yet. Otherwise a stored position is turned into a new area and
        /// written to the tracker, and when none is stored, the tracker position screen is pushed
        /// on the next frame.
        /// </summary>
        private void CheckDisplayAreaAsync()
        {
            DisplayArea da = tobiipro.GetDisplayArea();
            Debug.LogFormat("GetDisplayArea: {0}", da == null ? "null" : DRASATORExtensions.ToStringReflect(da));
            if (IsValidDisplayArea(da))
            {
                // The write is posted to the main thread, and a position already stored is never
                // overwritten here.
                if (Configuration.TRACKER_POSITION == null)
                    Runner.RunOnMain(() => Configuration.TRACKER_POSITION = DisplayAreaToFractions(da));
            }
            else
            {
                float[] trackerPosition = Configuration.TRACKER_POSITION;
                if (trackerPosition != null)
                {
                    try
                    {
                        // Stored fractions times the current screen width give the line positions
                        // in pixels; for example, 0.25 and 0.75 on a 1920 px screen give 480 and
                        // 1440.
                        float screenLineLeftX = trackerPosition[0] * UnityEngine.Screen.width;
                        float screenLineRightX = trackerPosition[1] * UnityEngine.Screen.width;
                        DisplayArea newDisplayArea = CalculateDisplayAreaCoordinates(screenLineLeftX, screenLineRightX);
                        Debug.LogFormat("\"Measured\" location:\nLeft={0}px & Right={1}px\n{2}", screenLineLeftX, screenLineRightX, newDisplayArea.ToStringReflect());
                        // A false result is only logged, and the stored position is kept either
                        // way.
                        bool success = tobiipro.SetDisplayArea(newDisplayArea);
                        Debug.LogFormat("SetDisplayArea = {0}", success);
                    }
                    catch (Exception e)
                    {
                        // Any failure while rebuilding or setting the area is logged as a warning
                        // and not rethrown.
                        Debug.LogWarningFormat("Error when setting DisplayArea of Tobii Tracker:\n{0}", e.ToString());
                    }
                }
                else
                {
                    Runner.RunOnMain(() => EventManager.TriggerEventNextFrame(EventManager.Event.InvokeTransition, null, ScreenTransition.CreatePushTransition<GuiTrackerPosition>()));
                }
            }
        }

        private bool IsValidDisplayArea(DisplayArea da)
		{
			if (da == null)
				return false;

			// An area counts as valid only if it is present and taller than 10 in the SDK's units;
			// anything else sends CheckDisplayAreaAsync down the rebuild path.
			return da.Height > 10;
        }

        /// <summary>
        /// Stores the payload as the left/right fraction pair that CheckDisplayAreaAsync reads by
        /// index, replacing any earlier value, then checks the display area again.
        /// </summary>
        private void OnTrackerMeasured(MonoBehaviour mono, object payload)
        {
            float[] validValues = payload as float[];
            UnityDebug.LogMethod(mono, validValues.BuildString(","));
            Configuration.TRACKER_POSITION = validValues;
            CheckDisplayArea();
        }

        /// <summary>
        /// Applies the stored key only when the SDK reports no licenses applied yet; with no stored
        /// key, the tracker is flagged through OnTrackerInvalid.
        /// </summary>
        private void TryApplyApplicationKey()
        {
            if (tobiipro != null)
            {
                bool hasApplied = tobiipro.HasAppliedLicenses();
                if (!hasApplied)
                {
                    byte[] applicationKey = Configuration.TOBII_APPLICATION_KEY;
                    if (applicationKey != null)
                    {
                        // Passes OK so SetLicenseKey goes straight to applying the key.
                        SetLicenseKey(applicationKey, HttpStatusCode.OK);
                    }
                    else
                    {
                        Debug.LogWarningFormat("No application key stored in build.");
                        EventManager.TriggerEvent(EventManager.Event.OnTrackerInvalid);
                    }
                }
            }
            else
            {
                Debug.LogWarningFormat("Tracker not ready. Not applying license");
            }
        }

        private void OnDisplayAreaChanged(DisplayAreaEventArgs t)
		{
            UnityDebug.LogMethod(t.DisplayArea.ToStringReflect());
        }

        private void OnGazeDataReceived(GazeDataEventArgs data)
        {
			// Taken first, so the measured latency does not include the processing below.
			DateTime arrivalTimeStamp = DateTime.Now;
            // Each single-eye value is that eye's valid display-area point, or null when its gaze
            // is invalid, because FirstOrDefault over an empty sequence of Vector2? gives null.
            Vector2? leftEyeGaze = GetValidGazes(data.LeftEye).Cast<Vector2?>().FirstOrDefault();
            Vector2? rightEyeGaze = GetValidGazes(data.RightEye).Cast<Vector2?>().FirstOrDefault();
            // Uses both eyes when both are valid and one when only one is; it is null when neither
            // is, and then no Gaze is raised.
            Vector2? averageGazeCoords = GetAverageGazeCoords(data.LeftEye, data.RightEye);

            if (averageGazeCoords != null)
            {
                // Only the averaged point is flipped and smoothed, and the flip happens before
                // smoothing; the per-eye points go into Gaze unchanged.
                Vector2 invertedAverageGaze = InvertY(averageGazeCoords.Value);
                Vector2 smoothedAverageGazeCoords = gazeSmoother.AddPoint(invertedAverageGaze);
                // The difference between this timestamp and arrivalTimeStamp is the latency that
                // ValidateTimestamps and GetTrackingStats measure.
                DateTime timestamp = tobiipro.TimeStampToDateTime(data.SystemTimeStamp);
                Gaze newGazeData = new Gaze(smoothedAverageGazeCoords, leftEyeGaze, rightEyeGaze, timestamp, arrivalTimeStamp, true);

				SetPupilSizes(newGazeData, data);
				bool isDatapointValid = ValidateTimestamps(newGazeData);
				if (isDatapointValid)
				{
                    OnGazeReceived(newGazeData);
                }
            }

            // Eye data is raised independently of gaze validity, whenever at least one eye has a
            // valid gaze origin.
            Eye? leftEyeData = CreateEyeData(data.LeftEye);
            Eye? rightEyeData = CreateEyeData(data.RightEye);

            if (leftEyeData != null || rightEyeData != null)
            {
                OnEyesReceived(leftEyeData, rightEyeData);
            }
        }

        private Vector2 InvertY(Vector2 vector)
		{
            // Maps y to 1 - y, so 0.2 becomes 0.8, mirroring the point vertically within the 0 to
            // 1 range.
            return new Vector2(vector.x, 1 - vector.y);
        }

        /// <summary>
        /// Stores every sample for the statistics. When arrival lags the device timestamp by more
        /// than 1000 ms, it also posts a drift report and calls RefreshTime on the SDK wrapper; the
        /// sample is accepted in both cases.
        /// </summary>
        private bool ValidateTimestamps(Gaze data)
		{
			int timestamp_diff_threshold_ms = 1000;
			TimeSpan diff = data.ArrivalTimeStamp - data.TimeStamp;
			double msDiff = diff.TotalMilliseconds;
			lock (receivedSamples)
			{
				receivedSamples.Add(data);
			}
			if (msDiff > timestamp_diff_threshold_ms)
			{
				// extra reporting
				Runner.RunOnMain(() => LogGazeDrift(msDiff, data.TimeStamp, data.ArrivalTimeStamp));
				tobiipro.RefreshTime();
				return true;
			}
			else
			{
				return true;
			}
		}

		private void LogGazeDrift(double msDiff, DateTime timeStamp, DateTime arrivalTimeStamp)
		{
			// Drift is reported only while Tracking reports active tracking.
			if (Tracking.IsTracking())
			{
				string msg = string.Format("Timestamps of Tobii Gaze are very different (diff = {0} ms).", msDiff);
                Debug.LogWarningFormat(msg);
                Runner.RunOnMain(() => ExceptionLogger.LogError("TobiiGazeTimestampDrift", msg, LogType.Error));
            }
		}

		private void OnErrorEventOccurred(EventErrorEventArgs error)
		{
			Debug.LogWarningFormat(error.ToStringReflect());
		}

        /// <summary>
        /// Clears the disconnected flag at once in the callback, then raises the restore event and
        /// retries the license on the main thread.
        /// </summary>
        private void OnConnectionRestored(ConnectionRestoredEventArgs e)
        {
            UnityDebug.LogMethod(e);
            trackerDisconnected = false;
            Runner.RunOnMain(OnConnectionRestoredMain);
        }

        private void OnConnectionRestoredMain()
        {
            EventManager.TriggerEvent(EventManager.Event.OnTrackerConnectionRestored);
            TryApplyApplicationKey();
		}

        private void OnConnectionLost(ConnectionLostEventArgs e)
        {
            UnityDebug.LogMethod(e);
            // The flag is set before the lost event is posted, so HasTracker already reports false
            // when listeners run.
            trackerDisconnected = true;
            Runner.RunOnMain(() => EventManager.TriggerEvent(EventManager.Event.OnTrackerConnectionLost));
        }

        /// <summary>
        /// Sizes are set only for eyes whose pupil data is valid; the other size keeps whatever
        /// Gaze holds by default.
        /// </summary>
        private void SetPupilSizes(Gaze gazeData, GazeDataEventArgs data)
        {
            if (data.LeftEye.Pupil.Validity == Validity.Valid)
                gazeData.LeftPupilSize = data.LeftEye.Pupil.PupilDiameter;

            if (data.RightEye.Pupil.Validity == Validity.Valid)
                gazeData.RightPupilSize = data.RightEye.Pupil.PupilDiameter;
        }

        private Vector2? GetAverageGazeCoords(params EyeData[] eyes)
        {
            // Returns null for no valid eyes before Average is ever called on an empty sequence.
            IEnumerable<Vector2> validGazes = GetValidGazes(eyes);

            if (validGazes.Count() == 0)
                return null;

            return validGazes.Average();
        }

        private IEnumerable<Vector2> GetValidGazes(params EyeData[] eyes)
        {
            // Lazy sequence, so the validity filter runs again each time a caller enumerates it,
            // as with Count followed by Average.
            return eyes
                .Where(e => e.GazePoint.Validity == Validity.Valid)
                .Select(e => e.GazePoint.PositionOnDisplayArea.ToVector());
        }

        private Eye? CreateEyeData(EyeData eye)
        {
            // Track box X and Y are mirrored as 1 - value, so X 0.3 becomes 0.7; the timestamp is
            // the local clock, not the device time.
            if (eye.GazeOrigin.Validity == Validity.Valid)
            {
                Point3D gazeOrigin = eye.GazeOrigin.PositionInTrackBoxCoordinates;
                return new Eye(1 - gazeOrigin.X, 1 - gazeOrigin.Y, eye.Pupil.PupilDiameter, DateTime.Now);
            }

            return null;
        }

		/// <summary>
		/// Applies the key only for an OK status. An exception from the SDK is logged and counts as
		/// failure, and only a successful apply starts the background display area check.
		/// </summary>
		private void SetLicenseKey(byte[] licenseKey, HttpStatusCode status)
		{
            if (status == HttpStatusCode.OK)
            {
                bool success = false;
                try
				{
                    success = tobiipro.TryApplyLicenses(new LicenseKey(licenseKey));
                }
				catch (Exception e)
				{
					ExceptionLogger.LogException(e);
                }
                Debug.LogFormat("Tobii device license applied (success={0})", success);
                if (success)
					CheckDisplayArea();
            }
            else
            {
                Debug.LogWarningFormat("Unable to apply device license (status={0})", status);
            }
        }

		private void OnLicenseError(RequestError error, HttpStatusCode status)
		{
            SetLicenseKey(null, status);
        }

        private float[] DisplayAreaToFractions(DisplayArea da)
        {
            // Defined as a constant in our app:
            float trackLenCm = 184.5f;

            // Calculate X coordinates of left and right tracking lines, with the center
            // of the _tracking_ line at 0.5:

            float displayWidth = UnityEngine.Mathf.Abs(da.BottomLeft.X) + UnityEngine.Mathf.Abs(da.BottomRight.X);
            // The sum of the absolute X values of both bottom corners equals the width when the
            // tracker origin lies between them. For X = -200 and 200, the width is 400, the center
            // 0.5 and the tracking width 184.5 / 400 = 0.46125, giving about 0.2694 and 0.7306.
            float trackingCenter = UnityEngine.Mathf.Abs(da.BottomLeft.X) / displayWidth;
            float trackingWidth = trackLenCm / displayWidth;
            float trackingLeft = trackingCenter - 0.5f * trackingWidth;
            float trackingRight = trackingCenter + 0.5f * trackingWidth;

            // This pair is what CheckDisplayAreaAsync stores as TRACKER_POSITION and later
            // multiplies by the screen width.
            return new float[] { trackingLeft, trackingRight };

        }

        /// <summary>
        /// Inverse of DisplayAreaToFractions: the pixel gap between the two lines stands for
        /// trackLenCm, which scales the whole screen. A 1920x1080 screen with lines at 480 and 1440
        /// gives width 1920 / 960 * 184.5 = 369 and height 1080 / 1920 * 369 = 207.5625.
        /// </summary>
        private DisplayArea CalculateDisplayAreaCoordinates(float leftLinePix, float rightLinePix)
        {
            float[] screenDim = new float[] { UnityEngine.Screen.width, UnityEngine.Screen.height };
            float trackLenCm = 184.5f;

            // screen width and height in mm
            float mmPerPixelX = screenDim[0] / (rightLinePix - leftLinePix) * trackLenCm;
            float mmPerPixelY = screenDim[1] / screenDim[0] * mmPerPixelX;

            // left right placement of Tobii sensor in monitor nomenclature, normalized 0-1 to match distance from left edge
            float sensorCenter = (leftLinePix + rightLinePix) / (2 * screenDim[0]);
            // The lines' midpoint as a fraction of width puts the left edge that share of the
            // width on the negative side of the tracker; 0.5 of 369 gives -184.5 on the left and
            // 184.5 on the right.
            float sensorLeftEdge = -sensorCenter * mmPerPixelX;
            float sensorRightEdge = mmPerPixelX + sensorLeftEdge;

            UnityEngine.Debug.LogFormat($"ScreenW={screenDim[0]}, ScreenH={screenDim[1]}, screenWmm={mmPerPixelX}, screenHmm={mmPerPixelY}, leftXmm={sensorLeftEdge}, rightXmm={sensorRightEdge}");

            // Only bottomLeft, topLeft and bottomRight are given; the fixed Y and Z values are
            // passed through as written.
            DisplayArea da = new DisplayArea(
               bottomLeft: new Point3D(sensorLeftEdge, mmPerPixelY, 96.58f),
               topLeft: new Point3D(sensorLeftEdge, 16.86f, -1.91f),
               bottomRight: new Point3D(sensorRightEdge, mmPerPixelY, 96.58f)
               );
            return da;
        }
    }
}
