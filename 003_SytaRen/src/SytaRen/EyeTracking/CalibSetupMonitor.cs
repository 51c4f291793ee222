/*
 * While the calibration controller is still in its welcome state, reads the latest left and right
 * eye samples each frame, classifies the head position against the acceptable zone, and pops guide
 * checkmarks in or out with a quarter-second tween. Horizontal and vertical fit are judged
 * separately, and a tween starts only when that judgment differs from the previous frame, so a
 * steady state fires no new tweens. Index 1 of the checkmark array shows horizontal fit and index
 * 2 vertical fit, so the array needs at least three entries.
 */
using UnityEngine;
using UnityEngine.UI;
using SytaRen.Utilities.Extensions;
using DG.Tweening;
using Zenject;

namespace SytaRen.EyeTracking {

  /// <summary>
  /// Monitors tracking quality while doing calibration setup
  /// </summary>
  public class CalibSetupMonitor : MonoBehaviour {

    [SerializeField] private Image[] guideCheckmarks;
    [SerializeField] private CalibrationController calibrationController; // Lets us know when calibration begins

    /// <summary>
    /// Tween duration in seconds, used for both scaling up and scaling down.
    /// </summary>
    private static readonly float SCALE_TIME = 0.25f;

    [Inject]
    public GazeHandler GazeHandler
    {
      private get; set;
    }

    [Inject]
    public TrackingQuality TrackingQuality
    {
      private get; set;
    }

    /// <summary>
    /// These start true because Start scales every checkmark to zero, so a first frame that reads
    /// good fires a scale-up tween.
    /// </summary>
    private bool lastHorizontalBad = true;
    private bool lastVerticalBad = true;

    private void Start() {
      // Hides every checkmark at once; Update afterward scales only indices 1 and 2.
      guideCheckmarks.ForEach(c => c.rectTransform.localScale = Vector3.zero);
    }

    private void Update() {

      // Don't display guide checkmarks during calibration
      if (calibrationController.State != CalibrationController.CalibrationState.welcomeState) {
        return;
      }

      var eyeLeft = GazeHandler.LastLeftEye();
      var eyeRight = GazeHandler.LastRightEye();

      var headLocationLeft  = TrackingQuality.GetHeadLocation(eyeLeft,  TrackingQuality.ACCEPTABLE_HEAD_ZONE);
      var headLocationRight = TrackingQuality.GetHeadLocation(eyeRight, TrackingQuality.ACCEPTABLE_HEAD_ZONE);

      // Bad when either eye's location is Left, Right or Unknown, so both eyes must sit inside the
      // zone horizontally.
      bool horizontalBad = !(
        headLocationLeft   != TrackingQuality.HeadLocation.Left   && headLocationRight != TrackingQuality.HeadLocation.Left &&
        headLocationLeft   != TrackingQuality.HeadLocation.Right  && headLocationRight != TrackingQuality.HeadLocation.Right &&
        headLocationLeft   != TrackingQuality.HeadLocation.Unknown
      ) || (headLocationRight == TrackingQuality.HeadLocation.Unknown);

      // Same test on the vertical axis using Up and Down; Unknown on either eye also counts as bad
      // here.
      bool verticalBad = !(
        headLocationLeft   != TrackingQuality.HeadLocation.Up   && headLocationRight != TrackingQuality.HeadLocation.Up &&
        headLocationLeft   != TrackingQuality.HeadLocation.Down && headLocationRight != TrackingQuality.HeadLocation.Down &&
        headLocationLeft   != TrackingQuality.HeadLocation.Unknown
      ) || (headLocationRight == TrackingQuality.HeadLocation.Unknown);

      // If eyetracker is not tracking display red checkmarks for both
      if (!GazeHandler.GetEyeTracker().IsTracking()) {
        horizontalBad = true;
        verticalBad = true;
      }

      if (horizontalBad != lastHorizontalBad) {
        if (horizontalBad) {
          guideCheckmarks[1].transform.DOScale(0, SCALE_TIME).SetEase(Ease.InQuart);
        } else {
          guideCheckmarks[1].transform.DOScale(1, SCALE_TIME).SetEase(Ease.OutQuart);
        }
        lastHorizontalBad = horizontalBad;
      }

      if (lastVerticalBad != verticalBad) {
        if (verticalBad) {
          guideCheckmarks[2].transform.DOScale(0, SCALE_TIME).SetEase(Ease.InQuart);
        } else {
          guideCheckmarks[2].transform.DOScale(1, SCALE_TIME).SetEase(Ease.OutQuart);
        }
        lastVerticalBad = verticalBad;
      }
    }
  }
}
