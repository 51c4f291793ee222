/*
 * Builds one Toggle per distinct value the selector yields across a dataset, ordered by the
 * comparer and parented under the layout, and filters the dataset to items with at least one
 * switched-on value. Toggles are found by value through a custom equality, while on/off state
 * lives in a separate history keyed by value, so it outlasts rebuilding. Toggle changes update
 * that history and raise OnFilterChanged.
 */
using SytaRen.Extensions;
using SytaRen.Plot.Filter;
using SytaRen.Utilities.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;
using UnityEngine.UI;

namespace SytaRen.Plot.Dynamic
{
	public partial class PlotLegend<T, V> : IPlotSubLegend<T, V>
	{
		/// <summary>
		/// Hashing still uses each value's own GetHashCode, so values the function counts as equal
		/// must also hash alike for dictionary lookups and Distinct to match them.
		/// </summary>
		private class ValueEquality : IEqualityComparer<V>
		{
			private readonly Func<V, V, bool> _func;

			public ValueEquality(Func<V, V, bool> func)
			{
				_func = func;
			}

			public bool Equals(V x, V y)
			{
				return _func.Invoke(x, y);
			}

			public int GetHashCode(V obj)
			{
				return obj!.GetHashCode();
			}
		}

		private Func<T, IEnumerable<V>> _mapping;

		private readonly LayoutGroup _layout;

		private readonly Func<V, Toggle> _instantiator;

		/// <summary>
		/// Keyed with default equality, unlike _toggles, which uses _valueEquality.
		/// </summary>
		private Dictionary<V, bool> _toggleHistory;

		private Dictionary<V, Toggle> _toggles;

		private IEnumerable<T> _data;

		private readonly IEqualityComparer<V> _valueEquality;

		private readonly Func<V, IComparable> _comparer;

		public UnityEvent OnFilterChanged { get; } = new UnityEvent();


		public PlotLegend(LayoutGroup layout, Func<T, IEnumerable<V>> selector, Func<V, Toggle> instantiator, Func<V, V, bool> valueEquality = null, Func<V, IComparable> comparer = null)
		{
			_layout = layout;
			_instantiator = instantiator;
			if (valueEquality != null)
			{
				_valueEquality = new ValueEquality(valueEquality);
			}
			else
			{
				_valueEquality = new ValueEquality((V v1, V v2) => v1!.Equals(v2));
			}
			_toggleHistory = new Dictionary<V, bool>();
			_toggles = new Dictionary<V, Toggle>(_valueEquality);
			// Without a comparer, values are cast to IComparable, which fails at sort time for
			// types that don't implement it.
			_comparer = comparer ?? (v => (IComparable)v);
			// _toggles must exist before this call, since SetSelector calls Clear, which empties
			// it.
			SetSelector(selector);
		}

		public void Initialize(IEnumerable<T> data, bool reset = false)
		{
			if (reset)
			{
				_toggleHistory.Clear();
			}
			Clear();
			_data = data;
			foreach (V v in ValuesFromData(data))
			{
				Toggle toggle = _instantiator.Invoke(v);
				// With reset every toggle starts on; otherwise the saved state is used, on by
				// default. It is set before the listener is added, so the history is untouched.
				toggle.isOn = reset || _toggleHistory.TryGetWithDefault(v, true);
				toggle.onValueChanged.AddListener(delegate(bool b)
				{
					OnToggleChanged(v, b);
				});
				toggle.transform.SetParent(_layout.transform, false);
				_toggles.Add(v, toggle);
			}
		}

		public void Clear()
		{
			_layout.ClearLayouted();
			_toggles.Clear();
		}

		public void SetSelector(Func<T, IEnumerable<V>> selector)
		{
			// Existing toggles are dropped, so Initialize must run again to rebuild them for the
			// new selector.
			_mapping = selector;
			Clear();
		}

		public void Show(V value, bool toShow)
		{
			if (_toggles.ContainsKey(value))
			{
				_toggles[value].gameObject.SetActive(toShow);
			}
		}

		public void ShowOnly(IEnumerable<T> data)
		{
			IEnumerable<V> toShow = ValuesFromData(data);
			foreach (KeyValuePair<V, Toggle> toggle in _toggles)
			{
				Show(toggle.Key, toShow.Contains(toggle.Key));
			}
		}

		public void Toggle(V value, bool on)
		{
			if (_toggles.ContainsKey(value))
			{
				_toggles[value].isOn = on;
			}
		}

		public IEnumerable<T> GetToggledData()
		{
			IEnumerable<V> toggledValues = GetToggledValues();
			// Keeps an item if any of its values is toggled on; evaluated lazily when enumerated.
			return from t in _data
				where _mapping(t).Intersect(toggledValues, _valueEquality).Any()
				select t;
		}

		public IEnumerable<V> GetToggledValues()
		{
			return from kv in _toggles
				where kv.Value.isOn
				select kv.Key;
		}

		public bool IsShowing(V value)
		{
			if (_toggles.ContainsKey(value))
			{
				// activeInHierarchy is also false when a parent object is inactive.
				return _toggles[value].gameObject.activeInHierarchy;
			}
			return false;
		}

		public bool IsToggled(V value)
		{
			if (_toggles.ContainsKey(value))
			{
				return _toggles[value].isOn;
			}
			return false;
		}

		public Urgency GetUrgency()
		{
			return Urgency.Normal;
		}

		public bool Matches(T t, IEnumerable<T> a)
		{
			return IsToggled(t);
		}

		public string GetID()
		{
			return GetType().FullName;
		}

		public object GetSettings()
		{
			return new Dictionary<V, bool>(_toggleHistory);
		}

		public void SetSettings(object settings)
		{
			if (settings is Dictionary<V, bool> toggleHistory)
			{
				_toggleHistory = toggleHistory;
			}
		}

		private void OnToggleChanged(V value, bool isOn)
		{
			_toggleHistory[value] = isOn;
			OnFilterChanged.Invoke();
		}

		private IEnumerable<V> ValuesFromData(IEnumerable<T> data)
		{
			if (data == null)
			{
				return new V[0];
			}
			return from v in data.SelectMany(_mapping!).Distinct(_valueEquality)
				orderby _comparer(v)
				select v;
		}
	}
}
