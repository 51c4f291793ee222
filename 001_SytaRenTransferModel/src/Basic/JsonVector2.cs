/*
 * A two-float point or offset with length, component-wise addition and subtraction, and value
 * equality. Like JsonRect, it doubles as a fixed two-element ICollection<float>: enumeration
 * yields X then Y, and Add assigns them back in that order. Coords exposes the same pair as an
 * array under the key "v".
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace SytaRen.TransferModel.Basic
{

    public class JsonVector2 : ICollection<float>
    {
        /// <summary>
        /// Shared mutable instances: changing X or Y on them changes them for every caller.
        /// </summary>
        public static JsonVector2 Zero = new JsonVector2(0f, 0f);
        public static JsonVector2 One = new JsonVector2(1f, 1f);
        [JsonProperty(PropertyName = "v")]
        public float[] Coords
        {
            get
            {
                return new float[] { X, Y };
            }
            set
            {
                // Needs an array of at least two elements; the getter returns a fresh copy on each
                // call.
                X = value[0]; Y = value[1];
            }
        }
        [JsonIgnore]
        public float X
        {
            get;
            set;
        }
        [JsonIgnore]
        public float Y
        {
            get;
            set;
        }

        [JsonIgnore]
        public float Magnitude
        {
            get
            {
                // Euclidean length: (3,4) gives 5.
                return (float)Math.Sqrt(Math.Pow(X, 2) + Math.Pow(Y, 2));
            }
        }
        public JsonVector2()
            : this(0, 0)
        {

        }
        public JsonVector2(float x, float y)
        {
            this.X = x;
            this.Y = y;
        }

        public override string ToString()
        {
            // Prints up to two decimals with trailing zeros dropped, in the current culture's
            // number format. With a '.' separator, (1.234, 2) prints as [1.23,2].
            return string.Format("[{0:0.##},{1:0.##}]", X, Y);
        }


        public override bool Equals(object obj)
        {
            if (!(obj is JsonVector2))
                return false;

            var other = obj as JsonVector2;

            return this.X.Equals(other.X) && this.Y.Equals(other.Y);
        }

        public override int GetHashCode()
        {
            return new { X = X, Y = Y }.GetHashCode();
        }

        /// <summary>
        /// Both operators build a new vector and leave the operands unchanged: (1,2) + (3,4) is
        /// (4,6).
        /// </summary>
        public static JsonVector2 operator +(JsonVector2 first, JsonVector2 second)
        {
            return new JsonVector2(first.X + second.X, first.Y + second.Y);
        }
        public static JsonVector2 operator -(JsonVector2 first, JsonVector2 second)
        {
            return new JsonVector2(first.X - second.X, first.Y - second.Y);
        }

        /// <summary>
        /// Slot for the next Add call. Clear does not reset it, and calls past the second are
        /// ignored.
        /// </summary>
        private int deserializeIndex = 0;
        public int Count
        {
            get { return 2; }
        }

        public bool IsReadOnly
        {
            get { return false; }
        }

        public void Add(float item)
        {
            switch (deserializeIndex)
            {
                case 0:
                    X = item; break;
                case 1:
                    Y = item; break;
            }
            deserializeIndex++;
        }

        public void Clear()
        {
            X = Y = 0;
        }

        public bool Contains(float item)
        {
            return false;
        }

        public void CopyTo(float[] array, int arrayIndex)
        {
            array[arrayIndex] = X;
            array[arrayIndex + 1] = Y;
        }

        public bool Remove(float item)
        {
            return false;
        }

        public System.Collections.Generic.IEnumerator<float> GetEnumerator()
        {
            yield return X;
            yield return Y;
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            yield return X;
            yield return Y;
        }
    }

}
