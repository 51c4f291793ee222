/*
 * Holds values under string keys; GetValue casts the stored object to T and returns the default
 * when the key is absent.
 */
using System.Collections.Generic;

namespace SytaRen.Loading
{
	public class LoadingCarry
	{
		Dictionary<string, object> dict;
		public LoadingCarry()
		{
			dict = new Dictionary<string, object>();
		}

		public T GetValue<T>(string key)
		{
			return GetValue<T>(key, default(T));
		}

		public T GetValue<T>(string key, T defaultValue)
		{
			if (dict.ContainsKey(key))
			{
				return (T)dict[key];
			}
			return defaultValue;
		}

		public void SetValue<T>(string key, T value)
		{
			dict[key] = value;
		}

		public bool ContainsKey(string key)
		{
			// A key stored with a null value counts as absent here.
			return dict.ContainsKey(key) && dict[key] != null;
		}

		public ICollection<string> GetKeys()
		{
			return dict.Keys;
		}
	}
}
