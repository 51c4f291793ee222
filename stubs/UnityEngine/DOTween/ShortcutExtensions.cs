// Stands in for DOTween's ShortcutExtensions (DG.Tweening): tweens of a Transform's position,
// scale and rotation, and the killing of a component's tweens.
using UnityEngine;

namespace DG.Tweening
{
    public enum RotateMode
    {
        Fast,
        LocalAxisAdd
    }

    public static class ShortcutExtensions
    {
        /// <summary>Kills the tweens made for this component, without completing them.</summary>
        public static void DOKill(this Component target)
        {
            DOTween.Kill(target);
        }

        public static Tweener DOMove(this Transform target, Vector3 endValue, float duration)
        {
            return DOTween.To(() => target.position, v => target.position = v, endValue, duration);
        }

        public static Tweener DOLocalMove(this Transform target, Vector3 endValue, float duration)
        {
            return DOTween.To(() => target.localPosition, v => target.localPosition = v, endValue, duration);
        }

        public static Tweener DOLocalMoveY(this Transform target, float endValue, float duration)
        {
            return DOTween.To(() => target.localPosition.y, y => target.localPosition = new Vector3(target.localPosition.x, y, target.localPosition.z), endValue, duration);
        }

        public static Tweener DOScale(this Transform target, Vector3 endValue, float duration)
        {
            return DOTween.To(() => target.localScale, v => target.localScale = v, endValue, duration);
        }

        public static Tweener DOScale(this Transform target, float endValue, float duration)
        {
            return target.DOScale(new Vector3(endValue, endValue, endValue), duration);
        }

        /// <summary>
        /// Fast turns the Euler angles to endValue; LocalAxisAdd adds endValue to the local Euler
        /// angles it started from.
        /// </summary>
        public static Tweener DORotate(this Transform target, Vector3 endValue, float duration, RotateMode mode = RotateMode.Fast)
        {
            if (mode == RotateMode.LocalAxisAdd)
            {
                return Tweener.Create(() => target.localEulerAngles, v => target.localEulerAngles = v, endValue, duration,
                    (start, added, t) => start + added * t);
            }
            return DOTween.To(() => target.eulerAngles, v => target.eulerAngles = v, endValue, duration);
        }
    }
}
