/*
 * Holds chart data for JSON: points plus lists of legend strings and toggled flags. Each point
 * carries a label, an integer column value, a float fraction and any number of float plot values.
 * Equality is by value, comparing points field by field and every list element by element in
 * order.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SytaRen.TransferModel.Report
{
    public class GraphData
    {
        public class Point
        {
            [JsonProperty(PropertyName = "text")]
            public string Text { get; set; }
            [JsonProperty(PropertyName = "column")]
            public int ColumnValue { get; set; }
            [JsonProperty(PropertyName = "fraction")]
            public float ColumnFraction { get; set; }
            [JsonProperty(PropertyName = "plots")]
            public float[] PlotValues { get; set; }

            /// <summary>
            /// Because plots is a params array, a call with no plot arguments stores an empty
            /// array, not null.
            /// </summary>
            public Point(string text, int column, float frac, params float[] plots)
            {
                Text = text;
                ColumnValue = column;
                ColumnFraction = frac;
                PlotValues = plots;
            }

            /// <summary>
            /// Returns false for null or for any other type, since the is check fails. Text uses
            /// string value equality and the fraction uses exact float comparison. Both points need
            /// non-null PlotValues, because SequenceEqual throws on null.
            /// </summary>
            public override bool Equals(object obj)
            {
                if (!(obj is Point))
                    return false;
                Point p = (obj as Point);
                if (Text != p.Text)
                    return false;
                if (ColumnValue != p.ColumnValue)
                    return false;
                if (ColumnFraction != p.ColumnFraction)
                    return false;
                if (!PlotValues.SequenceEqual(p.PlotValues))
                    return false;
                return true;
            }

            /// <summary>
            /// Folds the four fields into one value, starting from a fixed seed and multiplying by
            /// a constant before adding each field's hash.
            /// </summary>
            public override int GetHashCode()
            {
                var hashCode = -1258126245;
                hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(Text);
                hashCode = hashCode * -1521134295 + ColumnValue.GetHashCode();
                hashCode = hashCode * -1521134295 + ColumnFraction.GetHashCode();
                hashCode = hashCode * -1521134295 + EqualityComparer<float[]>.Default.GetHashCode(PlotValues);
                return hashCode;
            }
        }

        [JsonProperty(PropertyName = "points")]
        public List<Point> Points { get; set; }
        [JsonProperty(PropertyName ="legends")]
        public List<string> Legends { get; set; }
        [JsonProperty(PropertyName ="toggled")]
        public List<bool> Toggled { get; set; }

        public GraphData()
        {
            Points = new List<Point>();
            Legends = new List<string>();
            Toggled = new List<bool>();
        }

        /// <summary>
        /// Lists are compared in order, so points [a, b] and [b, a] are unequal. Each point is
        /// compared through Point.Equals, and all three lists must be non-null on both sides.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (!(obj is GraphData))
                return false;
            GraphData g = obj as GraphData;
            if (!Points.SequenceEqual(g.Points))
                return false;
            if (!Legends.SequenceEqual(g.Legends))
                return false;
            if (!Toggled.SequenceEqual(g.Toggled))
                return false;
            return true;
        }

        /// <summary>
        /// Mixes the three lists with the same seed-and-multiply scheme that Point uses.
        /// </summary>
        public override int GetHashCode()
        {
            var hashCode = 1812921526;
            hashCode = hashCode * -1521134295 + EqualityComparer<List<Point>>.Default.GetHashCode(Points);
            hashCode = hashCode * -1521134295 + EqualityComparer<List<string>>.Default.GetHashCode(Legends);
            hashCode = hashCode * -1521134295 + EqualityComparer<List<bool>>.Default.GetHashCode(Toggled);
            return hashCode;
        }
    }
}
