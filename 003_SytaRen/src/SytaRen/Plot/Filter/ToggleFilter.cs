using System;
using System.Collections.Generic;
using UnityEngine.UI;

namespace SytaRen.Plot.Filter
{
    /// <summary>
    /// Filter class using a single toggle.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class ToggleFilter<T> : PredicateFilter<T>
    {
        /// <summary>
        /// Constructor to initialize with given parameters.
        /// </summary>
        /// <param name="id">Serves as key</param>
        /// <param name="predicate">Checks whether the given element present when toggle is active or not</param>
        /// <param name="toggle">Toggle whose state is passed to the predicate</param>
        /// <param name="urgency">Execution time priority</param>
        public ToggleFilter(string id, Func<T, IEnumerable<T>, bool, bool> predicate, Toggle toggle,
            Urgency urgency = Urgency.Highest) :
            base(id, (t, list) => predicate(t, list, toggle.isOn), () => toggle.isOn, (a) => MaybeSetSettings(toggle, a),
                urgency)
        {
            // Toggling raises OnFilterChanged so the chain re-evaluates with the new toggle state.
            toggle.onValueChanged.AddListener(a => OnFilterChanged.Invoke());
        }

        private static void MaybeSetSettings(Toggle toggle, object obj)
        {
            // Only bool settings are applied; other values leave the toggle unchanged.
            if (obj is bool setting)
            {
                toggle.isOn = setting;
            }
        }
    }
}
