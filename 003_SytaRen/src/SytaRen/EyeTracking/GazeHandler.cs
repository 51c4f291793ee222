/*
 * Creates the configured eye tracker one frame after start, buffers its gaze samples in a locked
 * queue, and drains that queue each frame in Update. Each on-screen sample updates the shared gaze
 * position and dwell flag, is raycast against the UI event system, and is rebroadcast as an
 * OnGazeData event. Raycast hits resolve to the nearest IGazeable up the transform hierarchy,
 * which then receives hover start, hover, fixation and exit callbacks. Eye samples from the
 * tracker are kept separately, so callers can read the latest eye positions, their distance and
 * the head tilt angle, each only while fresh.
 */
using Zenject;
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using SytaRen.Services;
using SytaRen.Unity;
using SytaRen.DI.Factories;
using SytaRen.TransferModel.User;
using SytaRen.Utilities.Extensions;
using System.Collections.Generic;

namespace SytaRen.EyeTracking
{
  using Screen = UnityEngine.Screen;
  public class GazeHandler : MonoBehaviour
  {
    [Inject]
    public EventSystem eventSystem { private get; set; }

    [Inject]
    public EventManager EventManager { private get; set; }

    [Inject]
    public IUnityRunner runner { private get; set; }

    [Inject]
    public Configuration Configuration { private get; set; }

    [Inject]
    public EyeTrackerFactory TrackerFactory { private get; set; }

    private IEyeTracker eyeTracker;

    private float lastEyeAngle = 0f;

    #region FIXATION VARIABLES

    // Used for Dwell/Fixation Triggers
    static IGazeable lastHit;
    /// <summary>
    /// This grows by Time.deltaTime once per frame, however many gaze samples arrive in that frame.
    /// </summary>
    float timeHovered = 0;
    /// <summary>
    /// Compared with Time.frameCount in HandleHit; the initial -1 never matches a real frame.
    /// </summary>
    int lastHoverFrame = -1;
    /// <summary>
    /// A gaze move shorter than this many pixels between consecutive samples counts as dwelling.
    /// </summary>
    const float PixelDistance = 3f;
    internal static bool isDwelling = false;
    /// <summary>
    /// Set once fixation has fired for the current hover target, so OnGazeFixation runs at most
    /// once per hover; static, like lastHit, so shared by every instance.
    /// </summary>
    static bool hasFixation = false;
    /// <summary>
    /// Hover time in seconds needed before fixation; Awake sets it to 0.65.
    /// </summary>
    public static float fixationSeconds;

    public static Vector2 gazePosition;

    /// <summary>
    /// Filled by OnGazeData and drained by Update; both sides lock on the queue itself.
    /// </summary>
    private Queue<Gaze> gazeDataQueue;
    private Eye? lastLeftEye, lastRightEye;
    private static readonly float EYE_TIMEOUT = 0.1f; // in seconds
    #endregion

    private TrackerFrequencyLogger frequencyLogger;

    private Vector3 oldGazePos;


    private void Awake()
    {
      fixationSeconds = 0.65f;
      gazeDataQueue = new Queue<Gaze>();
      frequencyLogger = new TrackerFrequencyLogger();

      EventManager.SubscribeTo(EventManager.Event.OnUserLoggedIn, OnUserLogin);
    }

    IEnumerator Start()
    {
      Screen.autorotateToPortrait = false;
      // Waits one frame before creating the tracker.
      yield return 0;
      StartEyeTracker();
      yield return 0;
    }

    void Update()
    {
      // Skips all processing until a real tracker exists and one second of play time has passed;
      // samples already queued stay buffered meanwhile.
      if (eyeTracker == null || !eyeTracker.HasTracker() || Time.time < 1)
      {
        return;
      }
      // Drains every sample received since the last frame, in arrival order.
      while (gazeDataQueue.Count > 0)
      {
        Gaze newGaze;

        lock (gazeDataQueue)
        {
          newGaze = gazeDataQueue.Dequeue();
        }

        var hasPointChanged = newGaze.Coordinates;
        // NaN or off-screen samples are dropped without touching gazePosition or the dwell flag.
        if (OutsideScreen(hasPointChanged)) continue;
        var oldGazePosition = gazePosition;
        gazePosition = hasPointChanged;
        // Example: a move from (100,100) to (102,101) is about 2.24 pixels, under 3, so isDwelling
        // becomes true.
        isDwelling = (Vector2.Distance(oldGazePosition, gazePosition) < PixelDistance);


        // UI Positions are relative to base canvas
        var screenPoint = new Vector3(gazePosition.x, gazePosition.y, Camera.main.nearClipPlane + 0.1f);

        Debug.DrawLine(oldGazePos, screenPoint, Color.cyan, 1f);
        oldGazePos = screenPoint;

        CheckGazeCollision(screenPoint, newGaze.TimeStamp);
        EventManager.TriggerEvent(EventManager.Event.OnGazeData, this, newGaze);

      }
    }

    /// <summary>
    /// A point exactly on the edge, such as x equal to Screen.width, counts as inside.
    /// </summary>
    bool OutsideScreen(Vector2 coords)
    {
      if (float.IsNaN(coords.x) || float.IsNaN(coords.y)) return true;

      return
        coords.x < 0 ||
        coords.x > Screen.width ||
        coords.y < 0 ||
        coords.y > Screen.height;
    }

    private void OnApplicationQuit()
    {
      if (eyeTracker != null)
      {
        eyeTracker.Close();
      }
    }

    /// <summary>
    /// Requires StartEyeTracker to have run, since eyeTracker is null before that.
    /// </summary>
    public ICalibrationController GetCalibrationController()
    {
      return eyeTracker.GetCalibrationController();
    }

    public IEyeTracker GetEyeTracker()
    {
      return eyeTracker;
    }

    /// <summary>
    /// Gets last left eye information if it was retrieved in a fraction of a second ago.
    /// Otherwise, if timed out, returns null.
    /// </summary>
    /// <returns><see cref="Nullable<Eye>"/></returns>
    public Eye? LastLeftEye()
    {
      if (lastLeftEye == null) return null;
      // Example: a sample stamped 0.15 seconds ago exceeds the 0.1-second timeout and yields null.
      if ((DateTime.Now - lastLeftEye.Value.TimeStamp).TotalSeconds > EYE_TIMEOUT)
      {
        return null;
      }
      return lastLeftEye;
    }

    /// <summary>
    /// Gets last right eye information if it was retrieved in a fraction of a second ago.
    /// Otherwise, if timed out, returns null.
    /// </summary>
    /// <returns><see cref="Nullable<Eye>"/></returns>
    public Eye? LastRightEye()
    {
      if (lastRightEye == null) return null;
      if ((DateTime.Now - lastRightEye.Value.TimeStamp).TotalSeconds > EYE_TIMEOUT)
      {
        return null;
      }
      return lastRightEye;
    }

    /// <summary>
    /// Gets the distance of the center of the left and right eyes. Used to check distance of the head from the
    /// tracker (the larger the number, the closer the person faces the tracker).
    /// </summary>
    /// <returns>
    /// Distance between eyes.
    /// </returns>
    public float GetLastEyeDistance()
    {
      // Returns -1 when either eye is missing or stale, which callers must tell apart from a real
      // distance.
      var leftEye = LastLeftEye();
      var rightEye = LastRightEye();

      if (leftEye != null && rightEye != null)
      {
        return Vector2.Distance(rightEye.Value.Normalized, leftEye.Value.Normalized);
      }

      return -1;
    }

    public float GetLastEyeAngle()
    {
      return lastEyeAngle;
    }

    public bool IsReady()
    {
      return eyeTracker != null && eyeTracker.HasTracker();
    }

    private void StartEyeTracker()
    {

      // The factory may return null, in which case no handlers are attached and Update stays idle.
      eyeTracker = TrackerFactory.Create(Configuration.TRACKER);
      if (eyeTracker != null)
      {
        eyeTracker.OnEyesReceived += OnEyeData;
        eyeTracker.OnGazeReceived += OnGazeData;
      }
    }

    private void OnGazeData(Gaze gazeData)
    {
      // Samples are discarded rather than queued while nobody listens for OnGazeData, so no hover
      // processing happens then either.
      if (!EventManager.HasSubscribers(EventManager.Event.OnGazeData))
      {
        return;
      }
      lock (gazeDataQueue)
      {
        gazeDataQueue.Enqueue(gazeData);
        frequencyLogger.LogGazeEvent(gazeData.TimeStamp);
      }
    }

    private void OnEyeData(Eye? leftEye, Eye? rightEye)
    {
      // Each eye is stored independently, so a sample missing one eye keeps that eye's previous
      // value.
      if (leftEye != null)
      {
        lastLeftEye = leftEye;
      }
      if (rightEye != null)
      {
        lastRightEye = rightEye;
      }
      if (leftEye != null && rightEye != null)
      {
        Vector2 left = leftEye.Value.Normalized;
        Vector2 right = rightEye.Value.Normalized;
        Vector2 eyeVector = right - left;
        // Vector2.Angle is unsigned (0 to 180), so the sign comes from which eye is higher.
        // Example: left (0.4,0.6) and right (0.6,0.4) give eyeVector (0.2,-0.2), angle 45 and
        // yFlip -1, so -45.
        float yFlip = left.y > right.y ? -1 : 1;
        lastEyeAngle = Vector2.Angle(Vector2.right, eyeVector) * yFlip;
      }
    }

    private void CheckGazeCollision(Vector3 screenPoint, DateTime timestamp)
    {

      var raycastResults = new List<RaycastResult>();
      var pointerEventData = new PointerEventData(eventSystem);
      pointerEventData.position = screenPoint;
      eventSystem.RaycastAll(pointerEventData, raycastResults);
      if (raycastResults.Count > 0)
      {
        // When several UI elements overlap, the result with the greatest depth is handled.
        var frontMost = raycastResults.MaxBy(h => h.depth);
        HandleHit(frontMost.gameObject, screenPoint, timestamp);
      }
      // A sample that hits nothing ends any current hover.
      if (lastHit != null && raycastResults.Count == 0)
      {
        OnHoverExit();
      }
    }

    void HandleHit(GameObject go, Vector3 screenPoint, DateTime timestamp)
    {
      // Null when neither the hit object nor any ancestor has an IGazeable component.
      IGazeable gazeable = GetGazeableGlobal(go.transform);

      // Leaving the old target runs before the new target's hover start.
      if (lastHit != null && gazeable != lastHit)
      {
        OnHoverExit();
      }

      if (gazeable != null)
      {
        if (gazeable != lastHit)
        {
          timeHovered = 0f;
          lastHoverFrame = Time.frameCount;
          hasFixation = false;
          gazeable.OnGazeHoverStart(timestamp);
        }
        else
        {
          // Adds time at most once per frame, and the first sample on a new target adds none, so
          // fixation needs fixationSeconds of following frames.
          if (lastHoverFrame != Time.frameCount)
          {
            timeHovered += Time.deltaTime;
            lastHoverFrame = Time.frameCount;
          }
          gazeable.OnGazeHover(timestamp);
          if (!hasFixation && timeHovered >= fixationSeconds)
          {
            hasFixation = true;
            gazeable.OnGazeFixation(screenPoint);
          }
        }
      }

      // Becomes null when the hit has no IGazeable, so a later gazeable hit starts a fresh hover.
      lastHit = gazeable;
    }

    void OnHoverExit()
    {
      hasFixation = false;
      // Requires lastHit to be non-null; both callers check this first.
      lastHit.OnGazeHoverExit();
      timeHovered = 0;
      lastHit = null;
    }

    IGazeable GetGazeable(Transform t)
    {
      // Returns the first component, in GetComponents order, that implements IGazeable.
      MonoBehaviour[] mono = t.GetComponents<MonoBehaviour>();
      for (int i = 0; i < mono.Length; i++)
      {
        if (mono[i] is IGazeable)
        {
          return mono[i] as IGazeable;
        }
      }
      return null;
    }

    IGazeable GetGazeableGlobal(Transform t)
    {
      var current = t;
      IGazeable gazeable = null;
      // Walks from the hit object up through its parents, stopping at the first match or past the
      // root.
      do
      {
        gazeable = GetGazeable(current);
        if (gazeable == null) current = current.parent;
      }
      while (gazeable == null && current != null);

      return gazeable;
    }

    #region EVENTS

    void OnUserLogin(MonoBehaviour caller, object payload)
    {
      // Only trackers implementing ILoginListener receive the user; a payload that is not a User
      // arrives as null.
      if (eyeTracker != null && eyeTracker is ILoginListener)
      {
        ((ILoginListener)eyeTracker).OnUserLoggedIn(payload as User);
      }
    }

    #endregion
  }
}
