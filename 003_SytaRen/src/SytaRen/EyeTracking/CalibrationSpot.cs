/*
 * Logs a warning at start when the background or center image is unassigned, and tweens the dot
 * image's scale on request.
 */
using UnityEngine;
using UnityEngine.UI;
using DG.Tweening;

namespace SytaRen.EyeTracking
{
  public class CalibrationSpot : MonoBehaviour
  {

    [SerializeField] private Image backgroundPlane = null;
    [SerializeField] private Image centerSpot = null;
    [SerializeField] private Image dotScale = null;

    private void Start()
    {
      if (backgroundPlane == null)
        Debug.LogWarning("Missing backgroundPlane");
      if (centerSpot == null)
        Debug.LogWarning("Missing centerSpot");
    }

    /// <summary>
    /// Returns the running tween so callers can chain or wait on it; timeToScale is in seconds.
    /// </summary>
    public Tweener ScaleCenterPoint(float toScale, float timeToScale, Ease ease = Ease.Linear)
    {
      return dotScale.rectTransform.DOScale(toScale, timeToScale);
    }

  }
}
