// Stands in for Setting of the SharpConfig INI library: one "Name = Value" line. Values are kept
// as text and converted on reading, culture-invariant; arrays are written in braces, {a,b}.
using System;
using System.Globalization;
using System.Linq;

namespace SharpConfig
{
    public class Setting : ConfigurationElement
    {
        public Setting(string name)
            : base(name)
        {
            StringValue = string.Empty;
        }

        public string StringValue { get; set; }

        public T GetValue<T>()
        {
            return (T)ConvertValue(StringValue.Trim(), typeof(T));
        }

        /// <summary>
        /// A setting with no value gives null; a value not in braces cannot be read as an array.
        /// </summary>
        public T[] GetValueArray<T>()
        {
            string text = StringValue.Trim();
            if (text.Length == 0)
                return null;
            if (!text.StartsWith("{") || !text.EndsWith("}"))
                throw new SettingValueCastException(text, typeof(T[]), null);

            string elements = text.Substring(1, text.Length - 2);
            if (elements.Trim().Length == 0)
                return new T[0];
            return elements.Split(',').Select(element => (T)ConvertValue(element.Trim(), typeof(T))).ToArray();
        }

        /// <summary>
        /// Null clears the value; an array is written as {a,b}.
        /// </summary>
        public void SetValue(object value)
        {
            if (value is Array array)
                StringValue = "{" + string.Join(",", array.Cast<object>().Select(FormatValue)) + "}";
            else
                StringValue = FormatValue(value);
        }

        private static string FormatValue(object value)
        {
            if (value is IFormattable formattable)
                return formattable.ToString(null, CultureInfo.InvariantCulture);
            return value?.ToString() ?? string.Empty;
        }

        private static object ConvertValue(string text, Type type)
        {
            try
            {
                if (type == typeof(string))
                    return text;
                if (type.IsEnum)
                    return Enum.Parse(type, text, true);
                return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is InvalidCastException || e is OverflowException)
            {
                throw new SettingValueCastException(text, type, e);
            }
        }
    }
}
