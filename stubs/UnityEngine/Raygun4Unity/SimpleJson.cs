// Stands in for the SimpleJson serializer shipped inside Raygun4Unity: writes an object graph
// (null, strings, numbers, booleans, lists and the public properties of other objects) as JSON
// text.
using System;
using System.Collections;
using System.Globalization;
using System.Reflection;
using System.Text;

namespace Mindscape.Raygun4Unity
{
    /// <summary>
    /// Writes an object graph as JSON text by recursing through Write, with WriteString quoting and
    /// escaping every string and property name. Any IEnumerable, an IDictionary included, becomes
    /// an array, so a dictionary's entries come out as objects with Key and Value properties,
    /// whereas SimpleJson writes a dictionary as a JSON object keyed by its keys.
    /// </summary>
    public static class SimpleJson
    {
        public static string SerializeObject(object json)
        {
            StringBuilder result = new StringBuilder();
            Write(json, result);
            return result.ToString();
        }

        private static void Write(object value, StringBuilder result)
        {
            switch (value)
            {
                case null:
                    result.Append("null");
                    break;
                case string text:
                    WriteString(text, result);
                    break;
                case bool flag:
                    result.Append(flag ? "true" : "false");
                    break;
                case IConvertible number when number.GetTypeCode() != TypeCode.Char && number.GetTypeCode() != TypeCode.DateTime:
                    result.Append(Convert.ToString(number, CultureInfo.InvariantCulture));
                    break;
                case IEnumerable list:
                    result.Append('[');
                    string itemSeparator = string.Empty;
                    foreach (object item in list)
                    {
                        result.Append(itemSeparator);
                        Write(item, result);
                        itemSeparator = ",";
                    }
                    result.Append(']');
                    break;
                default:
                    if (value is IConvertible)
                    {
                        WriteString(Convert.ToString(value, CultureInfo.InvariantCulture), result);
                        break;
                    }
                    result.Append('{');
                    string propertySeparator = string.Empty;
                    foreach (PropertyInfo property in value.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
                    {
                        if (property.GetIndexParameters().Length > 0)
                        {
                            continue;
                        }
                        result.Append(propertySeparator);
                        WriteString(property.Name, result);
                        result.Append(':');
                        Write(property.GetValue(value), result);
                        propertySeparator = ",";
                    }
                    result.Append('}');
                    break;
            }
        }

        private static void WriteString(string text, StringBuilder result)
        {
            result.Append('"');
            foreach (char c in text)
            {
                switch (c)
                {
                    case '"': result.Append("\\\""); break;
                    case '\\': result.Append("\\\\"); break;
                    case '\n': result.Append("\\n"); break;
                    case '\r': result.Append("\\r"); break;
                    case '\t': result.Append("\\t"); break;
                    default:
                        if (c < ' ') result.Append("\\u").Append(((int)c).ToString("x4"));
                        else result.Append(c);
                        break;
                }
            }
            result.Append('"');
        }
    }
}
