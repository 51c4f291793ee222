/*
 * A serialisable pair of First and Second that is also its own TypeConverter between the pair and
 * a string. ToString writes "Tuple<T1|T2>(first|second)" with full type names. ConvertFrom parses
 * that text back: it resolves the types by name, converts each value with that type's default
 * converter, and creates the matching closed JsonTuple through its two-argument constructor.
 * Equality and hashing use both members.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using Newtonsoft.Json;

namespace SytaRen.TransferModel.Basic
{
    public class JsonTuple<T1, T2> : TypeConverter
    {
        private static readonly char SEPARATOR_CHAR = '|';

        [JsonProperty(PropertyName = "first")]
        public T1 First
        {
            get;
            set;
        }
        [JsonProperty(PropertyName = "second")]
        public T2 Second
        {
            get;
            set;
        }

        public JsonTuple(T1 first, T2 second)
        {
            this.First = first;
            this.Second = second;
        }

        public JsonTuple()
        {
        }
        public override string ToString()
        {
            // Example: new JsonTuple<int,int>(-1,-1) gives
            // "Tuple<System.Int32|System.Int32>(-1|-1)"; a null member is written as the text
            // null.
            return "Tuple<" + typeof(T1) + SEPARATOR_CHAR + typeof(T2) + ">("
                + SafeString(First) + SEPARATOR_CHAR
                + SafeString(Second) + ")";
        }
        private string SafeString(object obj)
        {
            if (obj == null)
                return "null";
            return obj.ToString();
        }


        public override bool Equals(object obj)
        {
            if (obj == null || !(obj is JsonTuple<T1, T2>))
                return false;

            var other = obj as JsonTuple<T1, T2>;

            // object.Equals tolerates null members, so two pairs each holding (null, 1) are equal.
            return object.Equals(this.First, other.First)
                && object.Equals(this.Second, other.Second);
        }


        public override int GetHashCode()
        {
            return new { T1 = First, T2 = Second }.GetHashCode();
        }


        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
        {
            if (sourceType == typeof(string))
            {
                return true;
            }
            return false;
        }

        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            string str = value as string;
            // Splitting at ">(" separates the type list from the value list. For the example
            // above, parts[1] is "-1|-1)", and its trailing ')' is dropped below before splitting
            // on '|'. The result's type comes from the names in the text, not from this
            // converter's own T1 and T2.
            var parts = str.Split(new[] { ">(" }, StringSplitOptions.None);
            var sType = parts[0].Substring(parts[0].IndexOf('<') + 1);
            var types = sType.Split(new[] { SEPARATOR_CHAR });
            var tType1 = Type.GetType(types[0]);
            var tType2 = Type.GetType(types[1]);


            var type = typeof(JsonTuple<,>);
            type = type.MakeGenericType(tType1, tType2);

            var c1 = TypeDescriptor.GetConverter(tType1);
            var c2 = TypeDescriptor.GetConverter(tType2);


            var vals = parts[1].Substring(0, parts[1].Length - 1).Split(new[] { SEPARATOR_CHAR });
            var v1 = vals[0];
            var v2 = vals[1];

            return Activator.CreateInstance(type, c1.ConvertFromString(v1), c2.ConvertFromString(v2));
        }

        public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType)
        {
            // Only string is accepted as a target. ConvertTo itself returns ToString for any
            // non-null value, whatever destination is asked for.
            return CanConvertFrom(context, destinationType);
        }

        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
        {
            return value != null ? value.ToString() : base.ConvertTo(context, culture, value, destinationType);
        }
    }
}
