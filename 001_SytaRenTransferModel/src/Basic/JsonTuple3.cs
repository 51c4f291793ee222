/*
 * Extends the pair with a Third member and repeats the pair's string conversion for three types
 * and three values, in the form "Tuple<T1|T2|T3>(first|second|third)". The separator and
 * SafeString are private in the base, so this class declares its own copies with the same
 * behaviour. Equality and hashing here cover all three members.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using Newtonsoft.Json;

namespace SytaRen.TransferModel.Basic
{
    public class JsonTuple3<T1, T2, T3> : JsonTuple<T1, T2>
    {
        private static readonly char SEPARATOR_CHAR = '|';
        [JsonProperty(PropertyName="third")]
        public T3 Third
        {
            get;
            set;
        }

        public JsonTuple3(T1 first, T2 second, T3 third)
            : base(first, second)
        {
            this.Third = third;
        }

        public JsonTuple3()
        {
        }
        public override string ToString()
        {
            // Example: (1, "a", true) as JsonTuple3<int,string,bool> gives
            // "Tuple<System.Int32|System.String|System.Boolean>(1|a|True)".
            return "Tuple<" + typeof(T1) + SEPARATOR_CHAR + typeof(T2) + SEPARATOR_CHAR + typeof(T3) + ">("
                + SafeString(First) + SEPARATOR_CHAR
                + SafeString(Second) + SEPARATOR_CHAR
                + SafeString(Third) + ")";
        }
        private string SafeString(object obj)
        {
            if (obj == null)
                return "null";
            return obj.ToString();
        }

        public override bool Equals(object obj)
        {
            // The other object must be a JsonTuple3 with the same type arguments. The base Equals,
            // called on a plain pair, accepts a JsonTuple3 argument and compares only First and
            // Second.
            if (obj == null || !(obj is JsonTuple3<T1, T2, T3>))
                return false;

            var other = obj as JsonTuple3<T1, T2, T3>;

            return object.Equals(this.First, other.First)
                && object.Equals(this.Second, other.Second)
                && object.Equals(this.Third, other.Third);
        }


        public override int GetHashCode()
        {
            return new { T1 = First, T2 = Second, T3 = Third }.GetHashCode();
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
            // Parsing mirrors the base: the type list splits into three names, and the value text,
            // minus its closing ')', into three parts. Each part is converted by its type's
            // default converter before the three-argument constructor is invoked.
            var parts = str.Split(new[] { ">(" }, StringSplitOptions.None);
            var sType = parts[0].Substring(parts[0].IndexOf('<') + 1);
            var types = sType.Split(new[] { SEPARATOR_CHAR });
            var tType1 = Type.GetType(types[0]);
            var tType2 = Type.GetType(types[1]);
            var tType3 = Type.GetType(types[2]);

            var type = typeof(JsonTuple3<,,>);
            type = type.MakeGenericType(tType1, tType2, tType3);

            var c1 = TypeDescriptor.GetConverter(tType1);
            var c2 = TypeDescriptor.GetConverter(tType2);
            var c3 = TypeDescriptor.GetConverter(tType3);

            var vals = parts[1].Substring(0, parts[1].Length - 1).Split(new[] { SEPARATOR_CHAR });
            var v1 = vals[0];
            var v2 = vals[1];
            var v3 = vals[2];

            return Activator.CreateInstance(type, c1.ConvertFromString(v1), c2.ConvertFromString(v2), c3.ConvertFromString(v3));
        }

        public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType)
        {
            // As in the base, only string is a supported target, and ConvertTo returns ToString
            // for any non-null value.
            return CanConvertFrom(context, destinationType);
        }

        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
        {
            return value != null ? value.ToString() : base.ConvertTo(context, culture, value, destinationType);
        }
    }
}
