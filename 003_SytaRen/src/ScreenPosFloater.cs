/*
 * Moves and resizes this RectTransform to follow a target RectTransform's screen bounds with a
 * DOTween sequence. Each frame the target is active in the hierarchy, it compares its own bounds,
 * the recorded target bounds and the target's current bounds. When the target moved, or when this
 * object sits away from the recorded bounds with no animation playing, it kills any running
 * sequence and starts one whose duration is distance divided by speed. With spawnAtTarget it snaps
 * onto the first non-empty target bounds instead of animating there.
 */
using DG.Tweening;
using SytaRen.Extensions;
using UnityEngine;

public class ScreenPosFloater : MonoBehaviour
{

    [SerializeField]
    RectTransform target = null;
    [SerializeField]
    int speed = 250;
    [SerializeField]
    bool spawnAtTarget = false;

    public RectTransform rectTransform
    {
        get { return GetComponent<RectTransform>(); }
    }

    /// <summary>
    /// Bounds the current animation heads for; a default Rect means none recorded yet.
    /// </summary>
    Rect targetBounds = new Rect();
    Sequence sequence = null;

    void Start()
    {
        
    }

    // Update is called once per frame
    void Update()
    {
        if (target == null || !target.gameObject.activeInHierarchy)
        {
            return;
        }
        var rect = GetBounds(rectTransform);
        var targetRect = GetBounds(target);
        // The snap can happen only once, while targetBounds is still the default Rect.
        if(targetBounds == default(Rect) && targetRect != default(Rect) && spawnAtTarget)
        {
            targetBounds = targetRect;
            rectTransform.position = targetBounds.center;
            rectTransform.sizeDelta = targetBounds.size;
        }else if((!RectsEqual(rect, targetBounds) && !IsMoving()) || !RectsEqual(targetBounds, targetRect))
        {
            // Retargets when the target's bounds changed, or when this object is off the recorded
            // bounds and idle, for example after a sequence was killed early.
            targetBounds = targetRect;
            if(sequence != null)
            {
                sequence.Kill();
                sequence = null;
            }
            var dist = Vector2.Distance(rect.center, targetBounds.center);
            // Example: 500 units away at speed 250 gives a 2 second move.
            var time = dist/speed;
            sequence = DOTween.Sequence();
            sequence.Append(rectTransform.DOMove(targetBounds.center, time).SetEase(Ease.OutBack));
            sequence.Join(rectTransform.DOSizeDelta(targetBounds.size, time));
            // Clearing the field on kill lets IsMoving report false and lets the next frame start
            // a new move.
            sequence.OnKill(()=> sequence = null);
        }
        
    }

    /// <summary>
    /// Two default Rects count as equal, a default and a non-default Rect never do, and otherwise
    /// center and size are compared with Mathf.Approximately.
    /// </summary>
    bool RectsEqual(Rect r1, Rect r2)
    {
        if(r1 == default(Rect) && r2 == default(Rect))
        {
            return true;
        }
        if(r1 == default(Rect) || r2 == default(Rect))
        {
            return false;
        }
        return VectorsApproximatelyEqual(r1.center, r2.center) &&
               VectorsApproximatelyEqual(r1.size, r2.size);
    }

    bool IsMoving()
    {
        return sequence != null && sequence.IsPlaying();
    }

    bool VectorsApproximatelyEqual(Vector2 v1, Vector2 v2)
    {
        return Mathf.Approximately(v1.x, v2.x) &&
               Mathf.Approximately(v1.y, v2.y);
    }

    Rect GetBounds(RectTransform rt)
    {
        return rt.GetGUIPosition();
    }
}
