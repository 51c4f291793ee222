// Stands in for DOTween's DOTweenModuleUI (DG.Tweening): tweens of UI values (a CanvasGroup's
// alpha, a Graphic's colour, a RectTransform's anchored position and size).
using UnityEngine;
using UnityEngine.UI;

namespace DG.Tweening
{
    public static class DOTweenModuleUI
    {
        public static Tweener DOFade(this CanvasGroup target, float endValue, float duration)
        {
            Tweener tween = DOTween.To(() => target.alpha, a => target.alpha = a, endValue, duration);
            // Of the tweens in this stub only this fade sets its target, whereas DOTween sets the
            // component as target for each of its UI shortcuts.
            tween.target = target;
            return tween;
        }

        public static Tweener DOFade(this Image target, float endValue, float duration)
        {
            return DOTween.To(() => target.color.a, a => target.color = new Color(target.color.r, target.color.g, target.color.b, a), endValue, duration);
        }

        public static Tweener DOColor(this Graphic target, Color endValue, float duration)
        {
            return Tweener.Create(() => target.color, c => target.color = c, endValue, duration,
                (a, b, t) => new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t));
        }

        public static Tweener DOAnchorPos(this RectTransform target, Vector2 endValue, float duration)
        {
            return DOTween.To(() => target.anchoredPosition, v => target.anchoredPosition = v, endValue, duration);
        }

        public static Tweener DOSizeDelta(this RectTransform target, Vector2 endValue, float duration)
        {
            return DOTween.To(() => target.sizeDelta, v => target.sizeDelta = v, endValue, duration);
        }
    }
}
