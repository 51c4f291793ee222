/*
 * Wraps a caller-supplied predicate as a plot filter. Matches passes each element together with
 * the whole collection to the predicate, so the decision can depend on the other elements.
 * Settings are not stored here: GetSettings and SetSettings forward to optional delegates, and
 * without them they return null or do nothing. Initialize does nothing, and the id and urgency
 * stay as given to the constructor.
 */
using System;
using UnityEngine.Events;

namespace SytaRen.Plot.Filter
{
    /// <summary>
    /// First lambda should return true for output of any element allowed through here.
    /// </summary>
    public class PredicateFilter<T> : IPlotFilter<T>, IHaveSettings
    {
        public UnityEvent OnFilterChanged { get; } = new UnityEvent();

        private readonly Urgency _urgency;
        /// <summary>
        /// Called with the element and the full collection; true lets the element through.
        /// </summary>
        private readonly Func<T, System.Collections.Generic.IEnumerable<T>, bool> _predicate;
        private readonly string _id;
        private readonly SettingsSetter _setSettings;
        private readonly SettingsGetter _getSettings;

        public PredicateFilter(string id, Func<T, System.Collections.Generic.IEnumerable<T>, bool> predicate, SettingsGetter getSettings = null, SettingsSetter setSettings = null, Urgency urgency = Urgency.Normal)
        {
            _urgency = urgency;
            _predicate = predicate;
            _id = id;
            _setSettings = setSettings;
            _getSettings = getSettings;
        }

        public virtual Urgency GetUrgency()
        {
            return _urgency;
        }

        /// <summary>
        /// Virtual so that subclasses needing to precompute from the data can override it.
        /// </summary>
        public virtual void Initialize(System.Collections.Generic.IEnumerable<T> data, bool reset = false)
        {
            //No-op!
        }

        public bool Matches(T t, System.Collections.Generic.IEnumerable<T> all)
        {
            return _predicate(t, all);
        }

        public string GetID()
        {
            return _id;
        }

        public virtual object GetSettings()
        {
            return _getSettings?.Invoke();
        }

        public virtual void SetSettings(object settings)
        {
            _setSettings?.Invoke(settings);
        }

        public delegate object SettingsGetter();

        public delegate void SettingsSetter(object setting);
    }
}
