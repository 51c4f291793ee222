/*
 * Tweens this element's scale to ScaleTo over Duration seconds with an out-cubic ease while the
 * pointer hovers, and back to 1 when it leaves. A hover trigger set up in Start drives it.
 */
using UnityEngine;
using DG.Tweening;
using UnityEngine.EventSystems;
using SytaRen.Extensions;

public class HoverScale : MonoBehaviour
{
    [SerializeField]
    float ScaleTo = 1.2f;
    [SerializeField]
    float Duration = 0.25f;

    public RectTransform rectTransform => GetComponent<RectTransform>();
    void Start()
    {
        this.CreateOnHoverTrigger(OnHover);
    }

    void OnHover (bool isHover) {
        float scale = isHover ? ScaleTo : 1f;
        rectTransform.DOScale(scale, Duration).SetEase(Ease.OutCubic);
    }
}
