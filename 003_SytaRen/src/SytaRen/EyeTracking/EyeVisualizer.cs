/*
 * Shows or hides its game object and moves it toward a given world position with a 0.2-second
 * tween.
 */
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;
using Zenject;

namespace SytaRen.EyeTracking
{

  public class EyeVisualizer : MonoBehaviour
  {
    void Awake()
    {
    }

    void Update()
    {
    }

    public void Show()
    {
      gameObject.SetActive(true);
    }

    public void Hide()
    {
      gameObject.SetActive(false);
    }

    public void SetSmoothPosition(Vector3 pos)
    {
      transform.DOMove(pos, 0.2f);
    }
  }
}
