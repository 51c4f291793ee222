/*
 * Holds an axis-aligned rectangle as X, Y, Width and Height floats, with geometry helpers (far
 * edges, centre, size, point test, union) and value equality. It also implements
 * ICollection<float> as a fixed four-element sequence. Enumeration yields X, Y, Width, Height, and
 * Add assigns them back in that order. A reader that creates a new instance and calls Add once per
 * element therefore restores the same rect. The values property carries the same four numbers as
 * an array under the key "v".
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace SytaRen.TransferModel.Basic
{
    public class JsonRect : ICollection<float>
    {
        /// <summary>
        /// These are shared, mutable instances: setters or Join on them change the value for every
        /// caller, so copy them through the copy constructor before modifying. One is the unit rect
        /// at the origin.
        /// </summary>
        public static JsonRect Zero = new JsonRect(0, 0, 0, 0);
        public static JsonRect One = new JsonRect(0, 0, 1, 1);

        [JsonProperty(PropertyName = "v")]
        public float[] values
        {
            get
            {
                return new float[] { X, Y, Width, Height };
            }
            set
            {
                // The setter reads indices 0 to 3, so the array needs at least four elements. The
                // getter builds a new array on each call, so writing into it leaves the rect
                // unchanged.
                X = value[0]; Y = value[1]; Width = value[2]; Height = value[3];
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
        public float Width
        {
            get;
            set;
        }
        [JsonIgnore]
        public float Height
        {
            get;
            set;
        }
        [JsonIgnore]
        public float XMax
        {
            get { return X + Width; }
        }
        [JsonIgnore]
        public float YMax
        {
            get { return Y + Height; }
        }
        [JsonIgnore]
        public JsonVector2 Center
        {
            get { return new JsonVector2(X + Width / 2.0f, Y + Height / 2.0f); }
        }

        [JsonIgnore]
        public JsonVector2 Size
        {
            get { return new JsonVector2(Width, Height); }
        }

        public JsonRect()
        {

        }

        public JsonRect(float x, float y, float width, float height)
        {
            this.X = x;
            this.Y = y;
            this.Width = width;
            this.Height = height;
        }

        public JsonRect(JsonRect source)
        {
            this.X = source.X;
            this.Y = source.Y;
            this.Width = source.Width;
            this.Height = source.Height;
        }

        public bool Contains(JsonVector2 point)
        {
            // Inclusive on every edge: for rect (0,0,10,5) the corner point (10,5) is contained.
            return point.X >= this.X && point.X <= this.XMax && point.Y >= this.Y && point.Y <= this.YMax;
        }
        /// <summary>
        /// Grows this rect in place to the bounding box of both. (0,0,2,2) joined with (1,1,3,3)
        /// takes a minimum X and Y of 0 and maximum edges of 4, giving (0,0,4,4).
        /// </summary>
        public void Join(JsonRect r)
        {
            var x0 = X < r.X ? X : r.X;
            var x1 = XMax > r.XMax ? XMax : r.XMax;
            var y0 = Y < r.Y ? Y : r.Y;
            var y1 = YMax > r.YMax ? YMax : r.YMax;

            this.X = x0;
            this.Y = y0;
            this.Width = x1 - x0;
            this.Height = y1 - y0;
        }


        public override bool Equals(object obj)
        {
            if (!(obj is JsonRect))
                return false;

            var other = obj as JsonRect;

            // Exact float comparison, with float.Equals treating two NaN values as equal.
            // GetHashCode hashes the same four values, so equal rects hash alike.
            return this.X.Equals(other.X) && this.Y.Equals(other.Y) && this.Width.Equals(other.Width) && this.Height.Equals(other.Height);
        }


        public override int GetHashCode()
        {
            return new { X = this.X, Y = this.Y, W = this.Width, H = this.Height }.GetHashCode();
        }

        public override string ToString()
        {
            return string.Format("JsonRect[X={0}, Y={1}, Width={2}, Height={3}]", this.X, this.Y, this.Width, this.Height);
        }
        /// <summary>
        /// Slot for the next Add call. It only moves forward and Clear does not reset it; calls
        /// after the fourth leave the rect unchanged.
        /// </summary>
        private int deserializeIndex = 0;
        public int Count
        {
            get { return 4; }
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
                case 2:
                    Width = item; break;
                case 3:
                    Height = item; break;
            }
            deserializeIndex++;
        }

        public void Clear()
        {
            X = Y = Width = Height = 0;
        }

        /// <summary>
        /// Membership and removal do not apply to the fixed four values: both report false and
        /// change nothing.
        /// </summary>
        public bool Contains(float item)
        {
            return false;
        }

        public void CopyTo(float[] array, int arrayIndex)
        {
            array[arrayIndex] = X;
            array[arrayIndex + 1] = Y;
            array[arrayIndex + 2] = Width;
            array[arrayIndex + 3] = Height;
        }

        public bool Remove(float item)
        {
            return false;
        }

        public System.Collections.Generic.IEnumerator<float> GetEnumerator()
        {
            yield return X;
            yield return Y;
            yield return Width;
            yield return Height;
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            yield return X;
            yield return Y;
            yield return Width;
            yield return Height;
        }
    }
}
