/*
 * Decides each frame whether the user's head has drifted out of a configured headbox, using eye
 * positions and the eye distance recorded at calibration. After a problem lasts long enough it
 * raises a headbox warning event, then raises a restored event once the head stays centered long
 * enough. The timestamps firstProblem and firstRestore use zero to mean no timer is running. Each
 * restore doubles the wait before another warning can appear, and a tracking start resets that
 * wait. Tracker connection loss and restoration are shown as toasts.
 */
using System;
using System.Linq;
using SytaRen;
using SytaRen.EyeTracking;
using SytaRen.Screen;
using SytaRen.Services;
using SytaRen.TransferModel.Session;
using UnityEngine;
using Zenject;

public class TrackingQuality : MonoBehaviour {
	public enum HeadLocation {
		Center,
		Left,
		Right,
		Up,
		Down,
		Forward,
		Backward,
		Unknown
	};

	public static Rect WARNING_HEAD_ZONE;

	public static Rect ACCEPTABLE_HEAD_ZONE;

	public static float WARNING_HEAD_DISTANCE;

	private HeadLocation lastLocation = HeadLocation.Center;

	private float warningCooldown;
	private float firstProblem = 0;
	private float firstRestore = 0;
	private float latestCompleteRestore = 0;
	private bool warningSent = false;

	public static int FREQUENCY = -1;

	[Inject]
	public Configuration Configuration { private get; set; }

	[Inject]
	public EventManager EventManager { private get; set; }

	[Inject]
	public GazeHandler GazeHandler { private get; set; }

	[Inject]
	public ISessionRecorder SessionRecorder { private get; set; }

	[Inject]
	public GuiHeadbox GuiHeadbox { private get; set; }

	[Inject]
	public Tracking Tracking { private get; set; }

	[Inject]
	public IToast Toast { private get; set; }

	void Awake() {
		WARNING_HEAD_ZONE = Configuration.HEADBOX_WARNING;
		ACCEPTABLE_HEAD_ZONE = Configuration.HEADBOX_ACCEPTABLE;
		WARNING_HEAD_DISTANCE = Configuration.HEADBOX_WARNING_DISTANCE;

		ResetCooldown();

		EventManager.SubscribeTo(EventManager.Event.OnTrackingStarted, ResetCooldown);
		EventManager.SubscribeTo(EventManager.Event.OnTrackerConnectionLost, OnTrackerLost);
		EventManager.SubscribeTo(EventManager.Event.OnTrackerConnectionRestored, OnTrackerRestored);
	}

	void Start() {

	}

	void Update() {
		// Dev
		if(Configuration.DEBUG) {
			if(CanShowHeadbox() && Input.GetKeyDown(KeyCode.H)) {
				// Debug keys force a warning (H) or a restore (R) at once, without waiting on
				// either timer.
				AlertMovingOut(HeadLocation.Unknown);

			} else if(IsShowingHeadbox() && Input.GetKeyDown(KeyCode.R)) {
				PositionRestored();
			}
		}

		if(CanShowHeadbox()) {
			var leftEye = GazeHandler.LastLeftEye();
			var rightEye = GazeHandler.LastRightEye();

			HeadLocation leftFar = HeadLocation.Unknown;
			HeadLocation rightFar = HeadLocation.Unknown;

			HeadLocation distanceLoc = GetDistanceLocation();

			if(leftEye != null) {
				// While a warning is showing, each eye is checked against the acceptable rectangle
				// instead of the warning rectangle.
				leftFar = GetHeadLocation(leftEye, warningSent ? ACCEPTABLE_HEAD_ZONE : WARNING_HEAD_ZONE);
			}
			if(rightEye != null) {
				rightFar = GetHeadLocation(rightEye, warningSent ? ACCEPTABLE_HEAD_ZONE : WARNING_HEAD_ZONE);
			}

			// An Unknown result still counts as bad below, so losing both eyes can also lead to a
			// warning.
			var location = Worst(leftFar, rightFar, distanceLoc);
			bool bad = location != HeadLocation.Center;

			if(bad) {
				// Two bad frames in a row cancel any restore countdown that was running.
				if(lastLocation != HeadLocation.Center)
					firstRestore = 0;

				// The first bad frame only starts the timer, and the warning fires once the
				// problem has lasted HEADBOX_WARNING_TIME.
				if(firstProblem == 0) {
					firstProblem = Time.time;
				} else if(!warningSent && (TimeSince(firstProblem) >= Configuration.HEADBOX_WARNING_TIME)) {
					// Move it!
					AlertMovingOut(location);
				}
			} else { // GOOD!
				if(warningSent && location == HeadLocation.Center) { // Restoring... Wait for a bit.
					if(firstRestore == 0) {
						firstRestore = Time.time;
					} else if(TimeSince(firstRestore) >= Configuration.HEADBOX_RESTORE_TIME) {
						// Done!
						firstProblem = 0;
						firstRestore = 0;
						PositionRestored();
					}
				} else {
					// A good frame after a bad one, with no warning showing, clears the problem
					// timer, so short drifts do not add up.
					if(lastLocation != HeadLocation.Center) {
						firstProblem = 0;
					}
				}
			}

			lastLocation = location;
		}
	}

	private HeadLocation GetDistanceLocation() {
		CalibrationResult calibration = SessionRecorder.Calibration;

		if(calibration == null) {
			return HeadLocation.Center;
		}

		float distance = calibration.EyeDistance;
		float current = GazeHandler.GetLastEyeDistance();

		// A non-positive reading yields Unknown rather than a direction.
		if(current <= 0f) {
			return HeadLocation.Unknown;
		}

		float dif = Mathf.Abs(distance - current);
		// With a calibrated distance of 6, a current distance of 5 and a threshold of 0.1, the
		// ratio is 1/6 ≈ 0.17, so the result is Backward.
		if((dif / distance) >= WARNING_HEAD_DISTANCE) {
			// Out
			if(distance > current) {
				return HeadLocation.Backward;
			} else if(distance < current) {
				return HeadLocation.Forward;
			} else {
				return HeadLocation.Center;
			}
		} else {
			// OK
			return HeadLocation.Center;
		}
	}

	/// <summary>
	/// Gives the fraction of the restore wait that has passed. For example, 1 s into a 2 s wait
	/// gives 0.5.
	/// </summary>
	public float GetRestoreProgress() {
		if(firstRestore == 0) {
			return 0;
		} else {
			return TimeSince(firstRestore) / Configuration.HEADBOX_RESTORE_TIME;
		}
	}

	public HeadLocation GetLastHeadLocation() {
		return lastLocation;
	}

	public HeadLocation GetHeadLocation(Eye? eye, Rect rect) {
		if(eye == null) {
			return HeadLocation.Unknown;
		}

		return GetHeadLocation(eye.Value.Normalized, rect);
	}

	/// <summary>
	/// Horizontal checks come first, so a point that is both left of and above the rectangle
	/// reports Left.
	/// </summary>
	public HeadLocation GetHeadLocation(Vector2 head, Rect rect) {
		if(head.x < rect.xMin) {
			return HeadLocation.Left;
		} else if(head.x > rect.xMax) {
			return HeadLocation.Right;
		} else if(head.y < rect.yMin) {
			return HeadLocation.Up;
		} else if(head.y > rect.yMax) {
			return HeadLocation.Down;
		} else {
			return HeadLocation.Center;
		}
	}

	public bool IsShowingHeadbox() {
		return warningSent;
	}

	private void ResetCooldown() {
		// With a cooldown time of 10, the wait starts at 5, then becomes 10 after the first
		// restore and 20 after the second.
		warningCooldown = Configuration.HEADBOX_COOLDOWN_TIME / 2f;
	}

	private bool CanShowHeadbox() {
		// A latestCompleteRestore of zero means no restore has happened yet, so no cooldown
		// applies.
		bool can = GuiHeadbox.CanAppear && GazeHandler.IsReady() && Tracking.IsTracking() && SessionRecorder.UseEyeTracking && (latestCompleteRestore <= 0 || (Time.time - latestCompleteRestore >= warningCooldown));
		return can;
	}

	/// <summary>
	/// For example, (Unknown, Left, Center) gives Left, and (Unknown, Center, Center) gives
	/// Unknown. When several directions are present, the first in argument order wins.
	/// </summary>
	private HeadLocation Worst(params HeadLocation[] locations) {
		bool unknown = locations.Any(l => l == HeadLocation.Unknown);
		var bad = locations.Where(l => l != HeadLocation.Center && l != HeadLocation.Unknown);

		if(!unknown && bad.Count() == 0) {
			// All are Center
			return HeadLocation.Center;
		} else if(unknown && bad.Count() == 0) {
			// There are Unknown and does not exist any worst location
			return HeadLocation.Unknown;
		} else {
			return bad.First();
		}
	}

	private float TimeSince(float first) {
		return Time.time - first;
	}

	private void AlertMovingOut(HeadLocation direction) {
		EventManager.TriggerEvent(EventManager.Event.OnHeadboxWarning);
		Debug.LogFormat("Warning: head far {0}", direction);

		// IsShowingHeadbox reads this flag, and Update uses it to choose the rectangle for the eye
		// checks.
		warningSent = true;
	}

	private void PositionRestored() {
		EventManager.TriggerEvent(EventManager.Event.OnHeadboxRestored);
		Debug.Log("Headbox pos: Restored");

		warningSent = false;
		// Starts the cooldown that CanShowHeadbox checks before another warning may appear.
		latestCompleteRestore = Time.time;
		warningCooldown *= 2;
	}

	private void OnTrackerRestored() {
		Toast.Show(SmartLocalization.LanguageManager.Instance.GetTextValue("error.tracker.restored"), false);
	}

	private void OnTrackerLost() {
		Toast.Show(SmartLocalization.LanguageManager.Instance.GetTextValue("error.tracker.lost"), true);
	}
}
