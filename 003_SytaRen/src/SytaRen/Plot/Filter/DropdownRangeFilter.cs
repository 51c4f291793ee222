using System;
using System.Collections.Generic;
using System.Linq;
using SytaRen.Utilities;
using TMPro;

namespace SytaRen.Plot.Filter
{
    /// <summary>
    /// Filter class using a dropdown in which each entry represents 
    /// an interval of which the values of a given element have to lie in.
    /// </summary>
    /// <typeparam name="T">Type of elements to filter</typeparam>
    public class DropdownRangeFilter<T> : DropdownPredicateFilter<T>
    {
        // Number of intervals
        private readonly int _bins;

        // Take value of element
        private readonly Func<T, float> _mapper;

        // Default value
        private readonly string _defaultText;

        /// <summary>
        /// Constructor to set all parameters.
        /// </summary>
        /// <param name="id">Serves as key.</param>
        /// <param name="dropdown">The dropdown</param>
        /// <param name="mapper">Takes value of elements</param>
        /// <param name="defaultText">Text of the option that lets every element pass</param>
        /// <param name="bins">Number of intervals</param>
        /// <param name="urgency">Execution time priority</param>
        public DropdownRangeFilter(string id, TMP_Dropdown dropdown, Func<T, float> mapper, string defaultText, int bins,
            Urgency urgency = Urgency.Normal)
            : base(id, dropdown, urgency)
        {
            _bins = bins;
            _mapper = mapper;
            _defaultText = defaultText;
        }

        /// <summary>
        /// Add option for each individual interval.
        /// </summary>
        public override void Initialize(IEnumerable<T> data, bool reset = false)
        {
            // Index 0 always lets every element pass, so the reset value 0 shows all data and the
            // range options start at index 1.
            var options = new List<Option<T>> {new Option<T>(_defaultText, (_, __) => true)};
            // With null or empty data only the pass-all option exists, and min and max are never
            // taken.
            if (data != null && data.Count() > 0)
            {
                var min = data.Min(_mapper);
                var max = data.Max(_mapper);
                // Caps the interval count at the element count, e.g. 10 bins over 4 elements gives
                // at most 4 intervals.
                var ranges = PrimitiveUtils.Bin(min, max, Math.Min(_bins, data.Count()));
                var strings = ranges.Select(r => $"{r[0]} - {r[1]}").ToList();
                options.AddRange(ranges.Select((r, i) =>
                    new Option<T>(strings[i], (t, _) => IsInRange(r, _mapper(t)))
                ));
            }

            // Predicates must be replaced before the base call, which rebuilds the dropdown texts
            // from the current options.
            SetOptions(options.ToArray());
            // This resets the dropdown
            base.Initialize(data, reset);
        }

        // Check if value lies in range.
        private bool IsInRange(int[] range, float value) => range[0] <= value && range[1] >= value;
    }
}
