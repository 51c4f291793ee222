/*
 * Sorts a dataset's mapped dates into consecutive date ranges and gives each range a Toggle, made
 * by the instantiator and parented under the layout, so items can be filtered by date. Initialize
 * builds the ranges from the earliest and latest date and restores each toggle from a history
 * keyed by range index. Toggle changes write to that history and raise OnFilterChanged. The query
 * methods find the range that contains a date and read its toggle.
 */
using SytaRen.Extensions;
using SytaRen.Plot.Filter;
using SytaRen.Utilities.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace SytaRen.Plot.Dynamic
{
	public class PlotDateLegend<T> : IPlotSubLegend<T, DateTime>
	{
		public delegate Toggle Instantiator(DateTime from, DateTime to, IEnumerable<T> dataset);

		private class Range
		{
			public DateTime Min { get; set; }

			public DateTime Max { get; set; }

			public Toggle Toggle { get; set; }

			/// <summary>
			/// Both ends are inclusive, so a date equal to one range's Max and the next range's Min
			/// falls in the earlier range, because GetRange takes the first match.
			/// </summary>
			public bool Contains(DateTime value)
			{
				return Min <= value && Max >= value;
			}
		}

		private readonly LayoutGroup _layout;

		private readonly int _bins;

		private readonly Instantiator _instantiator;

		/// <summary>
		/// On/off state per range index, on when absent; Clear keeps it and only Initialize with
		/// reset empties it.
		/// </summary>
		private Dictionary<int, bool> _toggleHistory = new Dictionary<int, bool>();

		private List<Range> _ranges = new List<Range>();

		private IEnumerable<T> _data;

		private Func<T, DateTime> _mapper;

		public UnityEvent OnFilterChanged { get; } = new UnityEvent();


		public PlotDateLegend(LayoutGroup layout, Func<T, DateTime> mapper, int bins, Instantiator instantiator)
		{
			_layout = layout;
			_mapper = mapper;
			_bins = bins;
			_instantiator = instantiator;
		}

		public void Initialize(IEnumerable<T> data, bool reset = false)
		{
			if (reset)
			{
				_toggleHistory.Clear();
			}
			Clear();
			_data = data ?? new T[0];
			if (_data.IsEmpty())
			{
				return;
			}
			DateTime min = _data.Min(_mapper);
			DateTime max = _data.Max(_mapper);
			List<Range> list = CalculateRoundedRanges(min, max);
			for (int i = 0; i < list.Count; i++)
			{
				// The for-loop variable is shared across iterations, so each listener captures
				// this copy to record its own range index.
				int finalI = i;
				Range range = list[i];
				Toggle toggle = _instantiator.Invoke(range.Min, range.Max, _data);
				// isOn is set before the listener is attached, so restoring saved state neither
				// writes the history nor raises OnFilterChanged.
				toggle.isOn = _toggleHistory.TryGetWithDefault(i, true);
				toggle.onValueChanged.AddListener(delegate(bool b)
				{
					OnToggleChanged(finalI, b);
				});
				toggle.transform.SetParent(_layout.transform, false);
				range.Toggle = toggle;
				_ranges.Add(range);
			}
		}

		public void Clear()
		{
			_layout.ClearLayouted();
			_ranges.Clear();
		}

		public IEnumerable<T> GetToggledData()
		{
			return from t in _data
				where GetRange(_mapper(t)).Toggle.isOn
				select t;
		}

		public IEnumerable<DateTime> GetToggledValues()
		{
			return from l in _data.Select(_mapper)
				where GetRange(l).Toggle.isOn
				select l;
		}

		public Urgency GetUrgency()
		{
			return Urgency.Normal;
		}

		public bool IsShowing(DateTime value)
		{
			return GetRange(value)!.Toggle!.gameObject.activeSelf;
		}

		public bool IsToggled(DateTime value)
		{
			return GetRange(value)!.Toggle!.isOn;
		}

		public bool IsToggled(T t)
		{
			return IsToggled(_mapper(t));
		}

		public bool Matches(T t, IEnumerable<T> all)
		{
			return IsToggled(t);
		}

		public void SetSelector(Func<T, IEnumerable<DateTime>> selector)
		{
			// Only each item's first date is used, and First throws if the selector yields none.
			_mapper = (T t) => selector.Invoke(t).First();
		}

		public void Show(DateTime value, bool toShow)
		{
			Range range = GetRange(value);
			if (range != null)
			{
				range.Toggle.gameObject.SetActive(toShow);
			}
		}

		public void ShowOnly(IEnumerable<T> data)
		{
			IEnumerable<Range> rangesToShow = (from t in data
				select _mapper(t) into l
				select GetRange(l)).Distinct();
			foreach (Range range in _ranges)
			{
				range.Toggle.gameObject.SetActive(rangesToShow.Contains(range));
			}
		}

		public void Toggle(DateTime value, bool on)
		{
			Range range = GetRange(value);
			if (range != null)
			{
				range.Toggle.isOn = on;
			}
		}

		public string GetID()
		{
			return GetType().FullName;
		}

		public object GetSettings()
		{
			return new Dictionary<int, bool>(_toggleHistory);
		}

		public void SetSettings(object settings)
		{
			if (settings is Dictionary<int, bool> toggleHistory)
			{
				_toggleHistory = toggleHistory;
			}
		}

		private void OnToggleChanged(int index, bool isOn)
		{
			_toggleHistory[index] = isOn;
			OnFilterChanged.Invoke();
		}

		private List<Range> CalculateRoundedRanges(DateTime min, DateTime max)
		{
			min = min.StartOfDay();
			max = max.AddDays(1.0).StartOfDay();
			// binCount is the span in whole days, clamped to 1.._bins; up to 12 units per bin are
			// allowed before stepping to weeks, then months, then years.
			int binCount = Mathf.Clamp(Mathf.CeilToInt((float)(max - min).TotalDays), 1, _bins);
			int unitLimit = binCount * 12;
			TimeSpan timeSpan = max - min;
			if (timeSpan.TotalDays <= unitLimit)
			{
				int stepDays = CeilToMultiple(Mathf.CeilToInt((float)timeSpan.TotalDays), binCount) / binCount;
				return (from d in CreateRanges(min, (DateTime d) => d.AddDays(stepDays))
					select d).ToList();
			}
			if (timeSpan.TotalDays / 7.0 <= unitLimit)
			{
				// Example: 200 days with _bins 10 gives unitLimit 120; 200/7 ≈ 28.6 weeks fits,
				// ceil gives 29, rounded to 30, so steps are 3 weeks.
				int stepWeeks = CeilToMultiple(Mathf.CeilToInt((float)timeSpan.TotalDays / 7f), binCount) / binCount;
				return (from d in CreateRanges(min, (DateTime d) => d.AddDays(stepWeeks * 7))
					select d).ToList();
			}
			if (min.MonthsUntil(max) + 1 <= unitLimit)
			{
				int stepMonths = CeilToMultiple(min.MonthsUntil(max) + 1, binCount) / binCount;
				return (from d in CreateRanges(min, (DateTime d) => d.AddMonths(stepMonths))
					select d).ToList();
			}
			int stepYears = CeilToMultiple(min.YearsUntil(max) + 1, binCount) / binCount;
			return (from d in CreateRanges(min, (DateTime d) => d.AddYears(stepYears))
				select d).ToList();
		}

		private IEnumerable<Range> CreateRanges(DateTime start, Func<DateTime, DateTime> adder)
		{
			DateTime cur = start;
			// Always yields _bins ranges, each starting where the last ended, so the final ranges
			// may lie past the latest date.
			for (int i = 0; i < _bins; i++)
			{
				DateTime end = adder(cur);
				yield return new Range
				{
					Toggle = null,
					Min = cur,
					Max = end
				};
				cur = end;
			}
		}

		private int CeilToMultiple(int value, int multipleOf)
		{
			int remainder = value % multipleOf;
			// Rounds up to a multiple, e.g. 29 with multipleOf 10 has remainder 9 and becomes 30.
			return value + ((remainder == 0) ? 0 : (multipleOf - remainder));
		}

		private Range GetRange(DateTime value)
		{
			// Null for a date outside every range.
			return _ranges.FirstOrDefault((Range r) => r.Contains(value));
		}
	}
}
