using System;
using System.Collections.Generic;
using System.Linq;
using SytaRen.Extensions;
using SytaRen.Utilities.Extensions;
using TMPro;
using UnityEngine.Events;

namespace SytaRen.Plot.Filter
{
    /// <summary>
    /// Filter class using a dropdown consisting several predicates.
    /// </summary>
    /// <typeparam name="T">Type of the filter params</typeparam>
    public class DropdownPredicateFilter<T> : MultiFilter<T>
    {
        /// <summary>
        /// Reference on where to take the filterValue from.
        /// </summary>
        private readonly TMP_Dropdown _dropdown;

        /// <summary>
        /// Kept alongside the predicates so option texts and the default flag stay index-aligned
        /// with them; entry i of the dropdown selects predicate i.
        /// </summary>
        private Option<T>[] _options;

        /// <summary>
        /// Value of the predicate at given index.
        /// </summary>
        public override int Value
        {
            // The dropdown index is the filter state, so the base backing field is never read
            // here.
            get { return _dropdown.value; }
            // Assigning the dropdown raises its onValueChanged, which reaches OnFilterChanged
            // through the listener added in the constructor.
            set { _dropdown.value = value; }
        }

        /// <summary>
        /// Constructor to set all parameters.
        /// </summary>
        /// <param name="id">Serves as key.</param>
        /// <param name="dropdown">The dropdown</param>
        /// <param name="urgency">Execution time priority</param>
        /// <param name="options">Options whose predicates will be taken</param>
        public DropdownPredicateFilter(string id, TMP_Dropdown dropdown, Urgency urgency,
            params Option<T>[] options)
            : base(id, urgency, options.Select(o => o.Predicate).ToArray())
        {
            _dropdown = dropdown;
            _options = options;
            // Forwards every dropdown change to the filter's event, so a chain listening on
            // OnFilterChanged re-evaluates on user selection.
            _dropdown.onValueChanged.AddListener(a => OnFilterChanged.Invoke());
        }

        /// <summary>
        /// Set options. Removes all previous ones.
        /// </summary>
        public void SetOptions(params Option<T>[] options)
        {
            // Copies the array so later changes to the caller's array do not shift the options out
            // of line with the predicates.
            _options = options.ToArray();
            SetPredicates(_options.Select(o => o.Predicate));
        }

        /// <summary>
        /// Add options to the dropdown.
        /// </summary>
        public override void Initialize(IEnumerable<T> data, bool reset = false)
        {
            // The base resets Value to 0 on reset, which runs before the dropdown entries are
            // replaced.
            base.Initialize(data, reset);
            _dropdown.SetOptions(_options.Select(o => o.Text), reset);
            if (reset)
            {
                // With reset, the first option flagged IsDefault wins over index 0; if none is
                // flagged the value stays at 0.
                var index = _options.IndexOf(o => o.IsDefault);
                if (index >= 0)
                {
                    _dropdown.value = index;
                }
            }
        }

        /// <summary>
        /// Returns 'true' if the dropdown is inactive or the current Option
        /// applies to the given element.
        /// </summary>
        /// <param name="t">Element in question</param>
        /// <param name="all">Complete Collection</param>
        public override bool Matches(T t, IEnumerable<T> all) =>
            !_dropdown.gameObject.activeSelf || base.Matches(t, all);

        /// <summary>
        /// One dropdown entry: its text, its predicate and whether it is the selection applied on
        /// reset.
        /// </summary>
        public struct Option<V>
        {
            public bool IsDefault { get; set; }
            public string Text { get; set; }

            public Func<V, IEnumerable<V>, bool> Predicate { get; set; }

            public Option(string text, Func<V, IEnumerable<V>, bool> predicate, bool defaultValue = false) : this()
            {
                Text = text;
                Predicate = predicate;
                IsDefault = defaultValue;
            }
        }
    }
}
