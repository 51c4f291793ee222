/*
 * Builds a choice filter whose options are the distinct values a selector pulls from each data
 * item, sorted by a key, with an optional leading option that lets every item through. Initialize
 * rebuilds the predicate list and the value list from the same sorted values, so the option index,
 * the predicate index and Value stay aligned. GetSettings and SetSettings translate between that
 * index and the chosen value. The dropdown subclass mirrors the same order into a TMP_Dropdown,
 * binds Value to the dropdown's selection and raises OnFilterChanged whenever the user picks an
 * option.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SytaRen.Extensions;
using SytaRen.Utilities.Extensions;
using TMPro;
using UnityEngine;
using UnityEngine.Events;

namespace SytaRen.Plot.Filter
{
    public class ContainsFilter<T, V> : MultiFilter<T>
    {
        private readonly Func<T, IEnumerable<V>> selector;
        private IEnumerable<V> values;
        private readonly bool _firstIsAll;
        private readonly Func<V, IComparable> _comparer;

        public ContainsFilter(string id, Func<T, IEnumerable<V>> selector, Func<V, IComparable> comparer, 
            bool firstIsAll = false, Urgency urgency = Urgency.Normal) : base(id, urgency)
        {
            this.selector = selector;
            _firstIsAll = firstIsAll;
            // With no comparer, V itself must implement IComparable, because each value is cast to
            // it for sorting.
            _comparer = comparer ?? (v => (IComparable) v);
        }
        
        public override void Initialize(IEnumerable<T> data, bool reset = false)
        {
            base.Initialize(data, reset);
            
            List<Func<T, IEnumerable<T>, bool>> items = new List<Func<T, IEnumerable<T>, bool>>();
            
            // The always-true predicate takes index 0, so every value predicate is shifted up by
            // one when this flag is set.
            if (_firstIsAll)
                items.Add((t, c) => true);

            if (data != null)
            {
                // values is a deferred LINQ query, so GetValues and SetSettings re-run it over
                // data each time they enumerate it; Distinct uses V's default equality.
                values = data.SelectMany(selector).Distinct().OrderBy(_comparer);
                items.AddRange(values.Select(GetContainsPredicate));
            }
            
            SetPredicates(items);
        }
        
        public override object GetSettings()
        {
            // Under firstIsAll, index 0 is the pass-all option and is reported as null. Otherwise
            // the flag converts to 1 or 0 to undo the shift: with firstIsAll set and Value 3, the
            // setting is the third sorted value, at index 2.
            if (_firstIsAll && Value == 0)
                return null;
            return GetValues().ElementAt(Value - Convert.ToInt32(_firstIsAll));
        }

        public override void SetSettings(object settings)
        {
            if (settings is V v)
            {
                // A value that is not in the current data leaves Value unchanged.
                int index = values.IndexOf(w => v.Equals(w));
                if (index >= 0)
                    Value = Convert.ToInt32(_firstIsAll) + index;
            }
        }
        
        public IEnumerable<V> GetValues()
        {
            return values;
        }

        private Func<T, IEnumerable<T>, bool> GetContainsPredicate(V v)
        {
            // Only the item's own selected values are checked; the collection argument is ignored.
            return (t, c) => selector.Invoke(t).Contains(v);
        }
    }

    public class DropdownContainsFilter<T, V> : ContainsFilter<T, V>
    {
        private readonly TMP_Dropdown _dropdown;
        private readonly Func<V, string> _labelSelector;
        private readonly string _defaultText;
        
        public override int Value
        {
            get => _dropdown.value;
            set => _dropdown.value = value;
        }

        /// <summary>
        /// Wraps mapper's single result in a one-item list so the selector-based constructor
        /// handles both cases.
        /// </summary>
        public DropdownContainsFilter(string id, TMP_Dropdown dropdown, Func<T, V> mapper, Func<V, string> labelSelector, 
            string defaultText, Func<V, IComparable> comparer = null, Urgency urgency = Urgency.Normal)
            : this(id, dropdown, t => new List<V> {mapper.Invoke(t)}, labelSelector, defaultText, comparer, urgency)
        { }
        
        public DropdownContainsFilter(string id, TMP_Dropdown dropdown, Func<T, IEnumerable<V>> selector, 
            Func<V, string> labelSelector, string defaultText, Func<V, IComparable> comparer = null, 
            Urgency urgency = Urgency.Normal) : base(id, selector, comparer, true, urgency)
        {
            _dropdown = dropdown;
            _labelSelector = labelSelector;
            _defaultText = defaultText;
            // The selected index is not forwarded; listeners read Value, which reads the dropdown.
            _dropdown.onValueChanged.AddListener(a => OnFilterChanged.Invoke());
        }
        
        public override void Initialize(IEnumerable<T> data, bool reset = false)
        {
            base.Initialize(data, reset);
            
            List<string> options = new List<string>();
            // Default text sits at option 0 to match the pass-all predicate, and the labels follow
            // in the same sorted order as the value predicates.
            options.Add(_defaultText);
            if (data != null)
                options.AddRange(GetValues().Select(_labelSelector));
            
            _dropdown.SetOptions(options, reset);
        }

        public override bool Matches(T t, IEnumerable<T> all)
        {
            // A hidden dropdown switches this filter off, so every item matches.
            return !_dropdown.gameObject.activeSelf || base.Matches(t, all);
        }
    }
}
