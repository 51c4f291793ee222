// Stands in for DOTween's TweenSettingsExtensions and TweenExtensions (DG.Tweening): the settings
// chained on a tween as it is made, the sequence builders and the controls of a running tween.
namespace DG.Tweening
{
    public static class TweenSettingsExtensions
    {
        public static T SetEase<T>(this T t, Ease ease) where T : Tween
        {
            t.ease = ease;
            return t;
        }

        public static T SetDelay<T>(this T t, float delay) where T : Tween
        {
            t.delay = delay;
            return t;
        }

        public static T OnComplete<T>(this T t, TweenCallback action) where T : Tween
        {
            t.onComplete = action;
            return t;
        }

        public static T OnKill<T>(this T t, TweenCallback action) where T : Tween
        {
            t.onKill = action;
            return t;
        }

        /// <summary>
        /// Adds the tween at the end of the sequence.
        /// </summary>
        public static Sequence Append(this Sequence s, Tween t)
        {
            return s.Insert(s.duration, t);
        }

        /// <summary>
        /// Adds the tween at the start of the last tween appended or joined.
        /// </summary>
        public static Sequence Join(this Sequence s, Tween t)
        {
            return s.Insert(s.LastStart, t);
        }

        public static Sequence AppendCallback(this Sequence s, TweenCallback callback)
        {
            return s.InsertCallback(s.duration, callback);
        }
    }

    public static class TweenExtensions
    {
        public static T Play<T>(this T t) where T : Tween
        {
            t.isPlaying = true;
            return t;
        }

        public static bool IsPlaying(this Tween t)
        {
            return t.active && t.isPlaying;
        }

        /// <summary>
        /// With complete, the tween first jumps to its end (firing OnComplete); OnKill fires
        /// either way. A killed tween stays dead.
        /// </summary>
        public static void Kill(this Tween t, bool complete = false)
        {
            if (!t.active)
            {
                return;
            }
            if (complete)
            {
                t.Goto(t.FullDuration);
            }
            t.active = false;
            DOTween.Remove(t);
            t.KillNested();
            t.onKill?.Invoke();
        }

        /// <summary>
        /// Rewinds to the start (or past the delay, without includeDelay) and plays again.
        /// </summary>
        public static void Restart(this Tween t, bool includeDelay = true, float changeDelayTo = -1)
        {
            if (!t.active)
            {
                return;
            }
            if (changeDelayTo >= 0)
            {
                t.delay = changeDelayTo;
            }
            t.completed = false;
            t.isPlaying = true;
            if (t.started)
            {
                t.Apply(0);
            }
            t.elapsed = includeDelay ? 0 : t.delay;
        }
    }
}
