/*
 * Keeps plot filters ordered by urgency and applies them one after another to a dataset, so each
 * filter only sees what earlier filters let through. Change events from every added filter are
 * relayed through one OnFilterChanged event. Settings are read and written as a dictionary keyed
 * by each filter's id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SytaRen.Utilities.Extensions;
using UnityEngine;
using UnityEngine.Events;

namespace SytaRen.Plot.Filter
{
    public class FilterChain<T>
    {
        /// <summary>
        /// Compares the integer value of GetUrgency, so lower values run first in Evaluate.
        /// </summary>
        private readonly FilterUrgencyComparer comparer = new FilterUrgencyComparer();
        private readonly List<IPlotFilter<T>> chain = new List<IPlotFilter<T>>();

        public UnityEvent OnFilterChanged { get; } = new UnityEvent();

        public FilterChain()
        {
        }

        public FilterChain(IEnumerable<IPlotFilter<T>> filters)
        {
            AddFilters(filters);
        }

        public void AddFilter(IPlotFilter<T> filter)
        {
            // Any change in this filter is forwarded to the chain's listeners.
            filter.OnFilterChanged.AddListener(OnFilterChanged.Invoke);
            chain.Add(filter);
            // List.Sort is not stable, so filters with equal urgency may change their relative
            // order after each add.
            chain.Sort(comparer);
        }

        public void AddFilters(IEnumerable<IPlotFilter<T>> filters)
        {
            filters.ForEach(f => f.OnFilterChanged.AddListener(OnFilterChanged.Invoke));
            chain.AddRange(filters);
            chain.Sort(comparer);
        }

        public void AddFilters(params IPlotFilter<T>[] filters) => AddFilters((IEnumerable<IPlotFilter<T>>) filters);

        public void Clear() => chain.Clear();

        public IEnumerable<IPlotFilter<T>> GetFilters() => chain;

        public IEnumerable<T> Evaluate(IEnumerable<T> data)
        {
            // A null dataset gives an empty result instead of throwing.
            if (data == null) return new T[] { };

            var remaining = data.ToList();
            for (var i = 0; i < chain.Count; i++)
            {
                var filter = chain[i];
                // ToList fixes the survivors before the next pass, so the next filter's second
                // argument is that list. For example, with data {a,b,c}, if the first filter drops
                // b, the second filter receives {a,c} as the whole set.
                var tmpList = remaining.Where(t => filter.Matches(t, remaining)).ToList();
                remaining = tmpList;

                // Stops early, since later filters have nothing left to remove.
                if (remaining.IsEmpty())
                {
                    break;
                }
            }

            return remaining;
        }

        /// <summary>
        /// Initialize all filters with the given dataset.
        /// Has to be called once after adding all filters to the chain [Unfortunately...].
        /// </summary>
        public void InitializeAll(IEnumerable<T> data)
        {
            foreach (var plotFilter in chain)
            {
                // Passing false keeps each filter's current selection instead of resetting it.
                plotFilter.Initialize(data, false);
            }
        }

        /// <summary>
        /// Return dictionary of ids and their settings.
        /// </summary>
        public Dictionary<string, object> GetSettings() => chain.ToDictionary(f => f.GetID(), f => f.GetSettings());

        /// <summary>
        /// Apply settings to the coresponding ids of the filters in the chain.
        /// </summary>
        public void SetSettings(Dictionary<string, object> settings)
        {
            foreach (var kv in settings)
            {
                // Keys without a matching id are skipped, and when ids repeat only the first match
                // receives the value.
                chain.Find(c => kv.Key.Equals(c.GetID()))?.SetSettings(kv.Value);
            }
        }

        private class FilterUrgencyComparer : IComparer<IPlotFilter<T>>
        {
            public int Compare(IPlotFilter<T> x, IPlotFilter<T> y) => ((int) x.GetUrgency()).CompareTo((int) y.GetUrgency());
        }
    }
}
