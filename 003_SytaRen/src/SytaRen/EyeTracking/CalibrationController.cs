/*
 * Runs the calibration screen as a three-state machine driven from Update. The welcome state shows
 * both eyes and starts calibration on Space. The calibration state hides the eyes and cursor and
 * records eye distances. The result state shows the cursor again. The component listens to a
 * calibration controller taken from GazeHandler on enable; its callbacks move and animate the
 * calibration spot. The final result receives the average eye distance, accuracy circles, an
 * OnCalibrated event and a live gaze marker.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using DG.Tweening;
using SytaRen.Services;
using SytaRen.Extensions;
using SytaRen.Screen;
using SytaRen.TransferModel.Session;
using Vectrosity;
using Zenject;
using SmartLocalization;
using Event = EventManager.Event;


namespace SytaRen.EyeTracking
{
  public class CalibrationController : MonoBehaviour, ICalibrationListener
  {
    [SerializeField]
    private GuiCalibration calibrationScreen = null;
    [SerializeField]
    private Ease moveEaseType = Ease.OutQuart;
    [SerializeField]
    private EyeVisualizer leftEye = null;
    [SerializeField]
    private EyeVisualizer rightEye = null;
    [SerializeField]
    private RectTransform gazeVisualizer = null;
    [SerializeField]
    private CalibrationSpot calibSpot = null;

    [Inject]
    public EventManager EventManager
    {
      // ReSharper disable once UnusedMember.Local
      private get;
      set;
    }
    [Inject]
    public Configuration Configuration
    {
      // ReSharper disable once UnusedMember.Local
      private get;
      set;
    }
    [Inject]
    public GazeHandler GazeHandler
    {
      // ReSharper disable once UnusedMember.Local
      private get;
      set;
    }
    [Inject]
    public IToast Toast
    {
      // ReSharper disable once UnusedMember.Local
      private get;
      set;
    }

    /// <summary>
    /// Replaced from GazeHandler each time the component is enabled. StartCalibration treats null
    /// as an invalid tracker.
    /// </summary>
    private ICalibrationController controller = null;
    /// <summary>
    /// Screen size captured when calibration starts. CalibrationCoordsToScreen maps every point
    /// against it, so the spot and the accuracy circles use that size even if the screen changes.
    /// </summary>
    private Vector2 resolutionVector;
    private readonly List<VectorLine> accuracyPoints = new List<VectorLine>();

    private bool hasCalibResult = true;

    /// <summary>
    /// Samples of GazeHandler.GetLastEyeDistance gathered during calibration. They are averaged
    /// into the result and reset after a success.
    /// </summary>
    private List<float> eyeDistances;

    private CalibrationState _state;
    public enum CalibrationState
    {
      welcomeState,
      calibrationState,
      resultState
    }
    public CalibrationState State
    {
      get { return _state; }
      set
      {
        _state = value;
      }
    }

    // Use this for initialization
    void Start()
    {
      UnityEngine.Screen.autorotateToPortrait = false;
      State = CalibrationState.welcomeState;
    }

    private void OnEnable()
    {
      // Preallocated so the per-frame adds during calibration rarely grow the list.
      eyeDistances = new List<float>(10000);
      controller = GazeHandler.GetCalibrationController();
    }
    
    private void OnDisable()
    {
      ClearAccuracyPoints();
    }
    
    void Update()
    {
      switch (State)
      {
        case CalibrationState.welcomeState:
          WelcomeStateUpdate();
          break;
        case CalibrationState.calibrationState:
          CalibrationUpdate();
          break;
        case CalibrationState.resultState:
          ResultUpdate();
          break;
      }
    }

    private void ResultUpdate()
    {
#pragma warning disable 0618
      Cursor.visible = true;
#pragma warning restore 0618

      leftEye.Hide();
      rightEye.Hide();
    }

    private void CalibrationUpdate()
    {
      leftEye.Hide();
      rightEye.Hide();
#pragma warning disable 0618
      Cursor.visible = false;
#pragma warning restore 0618

      float angle = GazeHandler.GetLastEyeDistance();
      
      // Readings of zero or below are skipped so they don't lower the average.
      if (angle > 0)
      {
        eyeDistances.Add(angle);
      }
    }
    
    private void WelcomeStateUpdate()
    {
#pragma warning disable 0618
      Cursor.visible = true;
#pragma warning restore 0618

      Eye? left = GazeHandler.LastLeftEye();
      Eye? right = GazeHandler.LastRightEye();

      // While the tracker is not tracking, the method returns before the Space check, so the key
      // cannot start calibration then.
      if (!GazeHandler.GetEyeTracker().IsTracking())
      {
        leftEye.Hide();
        rightEye.Hide();
        return;
      }
      
      if (!left.HasValue)
      {
        leftEye.Hide();
      }
      else
      {
        leftEye.Show();
      }

      if (!right.HasValue)
      {
        rightEye.Hide();
      }
      else
      {
        rightEye.Show();
      }

      float angle = GazeHandler.GetLastEyeAngle();
      SetEyeData(left, leftEye, Vector3.one, angle);
      SetEyeData(right, rightEye, Vector3.one, angle);

      // GetKey is true on every frame Space is held. After a successful start the state changes,
      // so this code stops running.
      if (Input.GetKey(KeyCode.Space))
      {
        StartCalibration();
      }
    }

    private void SetEyeData(Eye? eye, EyeVisualizer eyeViz, Vector3 scaleVec, float angle)
    {
      if (!eye.HasValue)
      {
        eyeViz.Hide();
        return;
      }

      Vector3 vec = eye.Value.Coordinates;

      eyeViz.transform.localScale = Vector3.one;
      // Rotates the marker in the screen plane by the angle from GazeHandler and places it at the
      // eye's screen position.
      eyeViz.transform.eulerAngles = new Vector3(0, 0, angle);
      eyeViz.transform.position = vec;
      eyeViz.SetSmoothPosition(vec);
    }

    /// <summary>
    /// With no controller this raises OnTrackerInvalid, and during a running calibration it does
    /// nothing. The state becomes calibrationState only if the controller accepts the start;
    /// otherwise a localized toast is shown.
    /// </summary>
    public void StartCalibration()
    {
      if (controller == null)
      {
        EventManager.TriggerEvent(Event.OnTrackerInvalid);
        return;
      }

      if (controller.IsCalibrating)
      {
        return;
      }
      
      resolutionVector = new Vector2(UnityEngine.Screen.width, UnityEngine.Screen.height);
      bool result = controller.StartCalibration(Configuration.CALIBRATION_POINTS, this);
      if (result)
      {
        calibrationScreen.HideAllGui();
        ClearAccuracyPoints();
        State = CalibrationState.calibrationState;
      }
      else
      {
        Toast.Show(LanguageManager.Instance.GetTextValue("calib.notpossible"), false);
      }
    }

    public void OnCalibrationStarted()
    {
        hasCalibResult = false;
      // The gaze marker stops following gaze during calibration. It is subscribed again only after
      // a successful result.
      EventManager.UnSubscribeTo<Gaze>(Event.OnGazeData, OnGazeData);
      calibSpot.gameObject.SetActive(true);
      ResetCalibSpotPosition();
    }

    public void OnCalibrationPointMoving(Vector2 destination, float movingTime)
    {
      calibrationScreen.HideLoading();
	  calibSpot.gameObject.SetActive(true);
      // The center dot grows back to full size during the first half of the move.
      calibSpot.ScaleCenterPoint(1f, movingTime / 2f, moveEaseType);

      calibSpot.gameObject.transform.DOMove(CalibrationCoordsToScreen(destination), movingTime).SetEase(moveEaseType);
    }
    
    public void OnCalibrationSampleStart(Vector2 screenPos, int index, System.Action onDone)
    {
      // Sampling lasts as long as this one-second shrink tween, because onDone is invoked only
      // when the tween completes.
      Tweener center = calibSpot.ScaleCenterPoint(0.1f, 1.0f, Ease.OutBounce);
      
      center.OnComplete(() =>
      {
        if (onDone != null)
        {
          onDone();
        }
      });
    }

    public void OnCalibrationSampleEnd(int index)
    {
	  calibSpot.gameObject.SetActive(false);
    }

    public void OnCalibrationEnd()
    {
      calibrationScreen.ShowLoading();
      calibSpot.gameObject.SetActive(false);
      ResetCalibSpotPosition();
      hasCalibResult = true;
    }

    public void OnCalibrationResult(CalibrationResult result)
    {
      // A result that arrives after the screen is back in the welcome state is ignored.
      if (State == CalibrationState.welcomeState)
      {
        Debug.LogError("Was already in welcome state, bailing.");
        return;
      }
      State = CalibrationState.resultState;

      hasCalibResult = true;
      calibSpot.gameObject.SetActive(false);

      Debug.Log(result.ToString());

      calibrationScreen.HideLoading();

      if (eyeDistances != null && eyeDistances.Count > 0)
      {
        // When any distances were collected, their mean replaces result.EyeDistance.
        result.EyeDistance = eyeDistances.Average();
      }

      if (result.WasSuccess)
      {
        OnCalibrationResultComplete(result);
      }
      else
      {
        OnCalibrationResultFailed(result);
      }
    }

    private void OnGazeData(MonoBehaviour arg1, Gaze gaze)
    {
      // Gaze pixel coordinates become anchors from 0 to 1. At 1920x1080, a gaze at (960, 540)
      // anchors the marker at (0.5, 0.5).
      gazeVisualizer.SetAnchorX(gaze.Coordinates.x / UnityEngine.Screen.width);
      gazeVisualizer.SetAnchorY(gaze.Coordinates.y / UnityEngine.Screen.height);
    }
    
    private void ResetCalibSpotPosition()
    {
      calibSpot.transform.position = new Vector3(UnityEngine.Screen.width / 2f, UnityEngine.Screen.height / 2f);
    }

    private void OnCalibrationResultComplete(CalibrationResult result)
    {
      CreateAccuracyPoint(result);
      EventManager.TriggerEvent(Event.OnCalibrated, this, result);

      calibrationScreen.ShowResult(result.Stars);

      eyeDistances = new List<float>();
      EventManager.SubscribeTo<Gaze>(Event.OnGazeData, OnGazeData);
    }

    private void OnCalibrationResultFailed(CalibrationResult result)
    {
      calibrationScreen.ShowResult(0);
    }

    /// <summary>
    /// Draws one circle per point, with the point's accuracy rescaled from the result's screen
    /// width to the current one as the radius. Earlier circles are removed first.
    /// </summary>
    private void CreateAccuracyPoint(CalibrationResult result)
    {
      if (result == null || result.PointAccuracies == null || result.PointAccuracies.Length == 0) return;

      // A sorting order of -2 draws the line canvas beneath canvases with a higher order.
      VectorLine.canvas.sortingOrder = -2;
      ClearAccuracyPoints();
      foreach (CalibrationResult.Point point in result.PointAccuracies)
      {
        Vector3 convPoint = CalibrationCoordsToScreen(point.Coordinates.ToUnityVector());
        float accuracy = point.Accuracy * (UnityEngine.Screen.width / result.ScreenSize.X);
        // 65 points hold a 64-segment circle plus its closing point.
        List<Vector2> lineList = new List<Vector2>(65);
        VectorLine vecLine = new VectorLine("AccuracyPointy", lineList, 1.0f, LineType.Continuous);
        vecLine.SetColor(DRASATORConstants.COLOR_GRAY_CALIBRATION_QUALITY);
        vecLine.MakeCircle(convPoint, accuracy, 64, 0);
        vecLine.Draw();
        accuracyPoints.Add(vecLine);
      }
    }
    
    public void ClearAccuracyPoints()
    {
      VectorLine.Destroy(accuracyPoints);
      accuracyPoints.Clear();
    }

    /// <summary>
    /// Flips y and scales by the captured resolution: at 1920x1080, (0.1, 0.1) becomes (192, 972).
    /// </summary>
    private Vector2 CalibrationCoordsToScreen(Vector2 calibPoint)
    {
      return Vector2.Scale(new Vector2(calibPoint.x, 1f - calibPoint.y), resolutionVector);
    }
  }
}
