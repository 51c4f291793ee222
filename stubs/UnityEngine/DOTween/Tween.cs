// Stands in for the tweens of DOTween (DG.Tweening): Tween, Tweener and Sequence. A tween waits
// its delay, then moves its value from where it was when it started to the end value over its
// duration, eased; on the last step it fires OnComplete and is killed (firing OnKill) unless the
// OnComplete handler restarted it. Tweens are stepped by DOTween's update (see DOTween.cs).
using System;
using System.Collections.Generic;

namespace DG.Tweening
{
    public delegate void TweenCallback();

    public enum Ease
    {
        Linear,
        OutQuad,
        InCubic,
        OutCubic,
        InOutCubic,
        InQuart,
        OutQuart,
        InCirc,
        OutExpo,
        OutBack,
        OutBounce
    }

    public abstract class Tween
    {
        internal float duration;
        internal float delay;
        internal Ease ease = Ease.OutQuad;
        internal TweenCallback onComplete;
        internal TweenCallback onKill;
        internal object target;
        internal bool isPlaying = true;
        internal bool active = true;
        internal bool nested;
        internal int createdFrame;
        internal float elapsed;
        internal bool started;
        internal bool completed;

        internal float FullDuration
        {
            get { return delay + duration; }
        }

        /// <summary>
        /// Takes the start value, the first time the tween gets past its delay.
        /// </summary>
        internal abstract void Startup();

        /// <summary>
        /// Sets the value for an eased fraction of the way (0 start, 1 end; an ease may go past).
        /// </summary>
        internal abstract void Apply(float easedFraction);

        /// <summary>
        /// Moves the tween to the given time since it began (its delay included) and fires
        /// OnComplete the first time it reaches the end.
        /// </summary>
        internal void Goto(float time)
        {
            elapsed = time;
            if (time < delay)
            {
                return;
            }
            if (!started)
            {
                started = true;
                Startup();
            }
            float fraction = duration <= 0 ? 1 : Math.Min(1, (time - delay) / duration);
            Apply(Evaluate(ease, fraction));
            if (fraction >= 1 && !completed)
            {
                completed = true;
                onComplete?.Invoke();
            }
        }

        internal virtual void KillNested()
        {
        }

        internal static float Evaluate(Ease ease, float t)
        {
            switch (ease)
            {
                case Ease.Linear: return t;
                case Ease.InCubic: return t * t * t;
                case Ease.OutCubic: return 1 - (float)Math.Pow(1 - t, 3);
                case Ease.InOutCubic: return t < 0.5f ? 4 * t * t * t : 1 - (float)Math.Pow(-2 * t + 2, 3) / 2;
                case Ease.InQuart: return t * t * t * t;
                case Ease.OutQuart: return 1 - (float)Math.Pow(1 - t, 4);
                case Ease.InCirc: return 1 - (float)Math.Sqrt(1 - t * t);
                case Ease.OutExpo: return t >= 1 ? 1 : 1 - (float)Math.Pow(2, -10 * t);
                case Ease.OutBack:
                    const float overshoot = 1.70158f;
                    return 1 + (overshoot + 1) * (float)Math.Pow(t - 1, 3) + overshoot * (float)Math.Pow(t - 1, 2);
                case Ease.OutBounce:
                    if (t < 1 / 2.75f) return 7.5625f * t * t;
                    if (t < 2 / 2.75f) return 7.5625f * (t -= 1.5f / 2.75f) * t + 0.75f;
                    if (t < 2.5f / 2.75f) return 7.5625f * (t -= 2.25f / 2.75f) * t + 0.9375f;
                    return 7.5625f * (t -= 2.625f / 2.75f) * t + 0.984375f;
                default: return 1 - (1 - t) * (1 - t);
            }
        }
    }

    /// <summary>
    /// A tween of one value reached through a getter and a setter.
    /// </summary>
    public class Tweener : Tween
    {
        private readonly Action startup;
        private readonly Action<float> apply;

        private Tweener(float duration, Action startup, Action<float> apply)
        {
            this.duration = duration;
            this.startup = startup;
            this.apply = apply;
        }

        internal static Tweener Create<T>(Func<T> getter, Action<T> setter, T endValue, float duration, Func<T, T, float, T> lerp)
        {
            T startValue = default(T);
            Tweener tweener = new Tweener(duration, () => startValue = getter(), t => setter(lerp(startValue, endValue, t)));
            DOTween.Add(tweener);
            return tweener;
        }

        internal override void Startup()
        {
            startup();
        }

        internal override void Apply(float easedFraction)
        {
            apply(easedFraction);
        }
    }

    /// <summary>
    /// A timeline of tweens and callbacks; its ease bends the timeline as a whole.
    /// </summary>
    public sealed class Sequence : Tween
    {
        private class Item
        {
            public float At;
            public Tween Tween;
            public TweenCallback Callback;
            public bool Called;
        }

        private readonly List<Item> items = new List<Item>();
        private float lastStart;

        internal Sequence()
        {
            ease = Ease.Linear;
            DOTween.Add(this);
        }

        internal Sequence Insert(float at, Tween tween)
        {
            tween.nested = true;
            items.Add(new Item { At = at, Tween = tween });
            lastStart = at;
            duration = Math.Max(duration, at + tween.FullDuration);
            return this;
        }

        internal Sequence InsertCallback(float at, TweenCallback callback)
        {
            items.Add(new Item { At = at, Callback = callback });
            return this;
        }

        internal float LastStart
        {
            get { return lastStart; }
        }

        internal override void Startup()
        {
        }

        internal override void Apply(float easedFraction)
        {
            float time = easedFraction * duration;
            foreach (Item item in items.ToArray())
            {
                if (time < item.At && !(easedFraction >= 1))
                {
                    continue;
                }
                if (item.Tween != null)
                {
                    if (item.Tween.active && !item.Tween.completed)
                    {
                        item.Tween.Goto(easedFraction >= 1 ? item.Tween.FullDuration : time - item.At);
                    }
                }
                else if (!item.Called)
                {
                    item.Called = true;
                    item.Callback();
                }
            }
        }

        internal override void KillNested()
        {
            items.ForEach(item => item.Tween?.Kill());
        }
    }
}
