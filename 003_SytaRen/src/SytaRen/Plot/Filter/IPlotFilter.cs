using System.Collections.Generic;
using UnityEngine.Events;

namespace SytaRen.Plot.Filter
{
    /// <summary>
    /// A filter in a filter chain: decides which elements are plotted.
    /// </summary>
    public interface IPlotFilter<T> : IHaveSettings
    {
        UnityEvent OnFilterChanged { get; }

        string GetID();

        Urgency GetUrgency();

        void Initialize(IEnumerable<T> data, bool reset = false);

        bool Matches(T t, IEnumerable<T> all);
    }
}
