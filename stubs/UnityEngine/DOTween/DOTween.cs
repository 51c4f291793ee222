// Stands in for the DOTween class of DOTween (DG.Tweening): makes tweens and steps them. A hidden
// GameObject's component steps every playing tween by Time.deltaTime in each frame of the engine's
// frame loop, beginning with the frame after the tween was made (so a zero-duration tween
// completes on the next frame).
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DG.Tweening
{
    public enum LogBehaviour
    {
        Verbose
    }

    public static class DOTween
    {
        private static readonly List<Tween> tweens = new List<Tween>();
        private static DOTweenComponent driver;
        private static bool safeMode = true;

        /// <summary>
        /// In safe mode (the default) a tween whose step throws, for example because its target
        /// was destroyed, is killed with a warning instead of breaking the frame.
        /// </summary>
        public static void Init(bool? recycleAllByDefault = null, bool? useSafeMode = null, LogBehaviour? logBehaviour = null)
        {
            safeMode = useSafeMode ?? safeMode;
        }

        public static Tweener To(Func<float> getter, Action<float> setter, float endValue, float duration)
        {
            return Tweener.Create(getter, setter, endValue, duration, (a, b, t) => a + (b - a) * t);
        }

        public static Tweener To(Func<int> getter, Action<int> setter, int endValue, float duration)
        {
            return Tweener.Create(getter, setter, endValue, duration, (a, b, t) => (int)Math.Round(a + (b - a) * t));
        }

        public static Tweener To(Func<Vector2> getter, Action<Vector2> setter, Vector2 endValue, float duration)
        {
            return Tweener.Create(getter, setter, endValue, duration, (a, b, t) => a + (b - a) * t);
        }

        public static Tweener To(Func<Vector3> getter, Action<Vector3> setter, Vector3 endValue, float duration)
        {
            return Tweener.Create(getter, setter, endValue, duration, (a, b, t) => a + (b - a) * t);
        }

        public static Sequence Sequence()
        {
            return new Sequence();
        }

        internal static void Add(Tween tween)
        {
            if (driver == null)
            {
                // A new engine world (or the first tween): tweens of a dropped world go with it.
                tweens.Clear();
                GameObject host = new GameObject("[DOTween]");
                UnityEngine.Object.DontDestroyOnLoad(host);
                driver = host.AddComponent<DOTweenComponent>();
            }
            tween.createdFrame = Time.frameCount;
            tweens.Add(tween);
        }

        internal static void Kill(object target)
        {
            tweens.FindAll(tween => tween.active && ReferenceEquals(tween.target, target)).ForEach(tween => tween.Kill());
        }

        internal static void Remove(Tween tween)
        {
            tweens.Remove(tween);
        }

        /// <summary>
        /// Steps the playing tweens that are not inside a sequence; a finished tween is killed
        /// unless its OnComplete restarted it.
        /// </summary>
        internal static void Update(float deltaTime)
        {
            foreach (Tween tween in tweens.ToArray())
            {
                if (!tween.active || !tween.isPlaying || tween.nested || tween.createdFrame == Time.frameCount)
                {
                    continue;
                }
                try
                {
                    tween.Goto(tween.elapsed + deltaTime);
                    if (tween.completed)
                    {
                        tween.Kill();
                    }
                }
                catch (Exception e) when (safeMode)
                {
                    Debug.LogWarning("DOTween: a tween was killed because its step failed: " + e.Message);
                    tween.Kill();
                }
            }
            tweens.RemoveAll(tween => tween.nested);
        }

        private class DOTweenComponent : MonoBehaviour
        {
            private void Update()
            {
                DOTween.Update(Time.deltaTime);
            }
        }
    }
}
