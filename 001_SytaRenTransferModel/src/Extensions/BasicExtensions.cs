/*
 * Geometry helpers on JsonRect and JsonVector2, defined as extension methods. They measure the
 * distance from a point to a rectangle, convert between absolute points and fractions of a
 * rectangle, and find where a segment crosses the rectangle's four edges. They also cover point
 * distance and linear interpolation. Each call is independent, with no shared state.
 */
using SytaRen.TransferModel.Basic;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SytaRen.TransferModel.Extensions
{
    public static class BasicExtensions
    {
        /// <summary>
        /// Sorts the point into one of nine regions around the rectangle. In a corner region, the
        /// result is the magnitude of the offset to that corner. Beside an edge, it is the straight
        /// gap to that edge. Inside or on the border, it is 0. For example, with X=0, Y=0, XMax=2,
        /// YMax=2, the point (5,1) gives 5-2=3.
        /// </summary>
        public static float Distance(this JsonRect rect, JsonVector2 point)
        {
            if (point.X < rect.X)
            {
                if (point.Y < rect.Y)
                {
                    var v = point - new JsonVector2(rect.X, rect.Y);
                    return v.Magnitude;
                }
                else if (point.Y > rect.YMax)
                {
                    var v = point - new JsonVector2(rect.X, rect.YMax);
                    return v.Magnitude;
                }
                // Left of the rectangle but within its vertical span, so only the horizontal gap
                // counts.
                return rect.X - point.X;
            }
            if (point.X > rect.XMax)
            {
                if (point.Y < rect.Y)
                {
                    var v = point - new JsonVector2(rect.XMax, rect.Y);
                    return v.Magnitude;
                }
                else if (point.Y > rect.YMax)
                {
                    var v = point - new JsonVector2(rect.XMax, rect.YMax);
                    return v.Magnitude;
                }
                return point.X - rect.XMax;
            }
            // From here on, X lies within [X, XMax], so only the vertical gap can be nonzero.
            if (point.Y < rect.Y)
            {
                return rect.Y - point.Y;
            }
            if (point.Y > rect.YMax)
            {
                return point.Y - rect.YMax;
            }
            return 0;
        }

        /// <summary>
        /// Maps an absolute point to fractions of the rectangle. With X=10 and Width=20, x=15 gives
        /// 0.25. A zero Width or Height divides by zero and yields infinity or NaN.
        /// </summary>
        public static JsonVector2 Normalize(this JsonRect rect, JsonVector2 globalPoint)
        {
            return new JsonVector2((globalPoint.X-rect.X)/rect.Width, (globalPoint.Y-rect.Y)/rect.Height);
        }

        public static JsonVector2 RelativeInside(this JsonRect rect, JsonVector2 point)
		{
            return RelativeInside(rect, point.X, point.Y);
        }

        /// <summary>
        /// Inverse of Normalize: fractions become absolute coordinates. With X=10 and Width=20,
        /// x=0.25 gives 10+20*0.25=15. Values outside 0..1 land outside the rectangle.
        /// </summary>
        public static JsonVector2 RelativeInside(this JsonRect rect, float x, float y)
        {
            return new JsonVector2(rect.X + rect.Width * x, rect.Y + rect.Height * y);
        }

        public static IEnumerable<JsonVector2> Intersections(this JsonRect rect, JsonVector2 lineSegFirst, JsonVector2 lineSegSecond)
        {
            return rect.Intersections(new float[] { lineSegFirst.X, lineSegFirst.Y, lineSegSecond.X, lineSegSecond.Y });
        }

        /// <summary>
        /// seg holds x1, y1, x2, y2. Each edge is solved parametrically: s is the position along
        /// seg and t the position along the edge. A crossing counts only if both lie in [0,1]. For
        /// parallel edges the denominator is zero, so s and t become infinite or NaN, the range
        /// test fails, and no point is added.
        /// </summary>
        public static IEnumerable<JsonVector2> Intersections(this JsonRect rect, float[] seg)
        {
            var points = new List<JsonVector2>();
            //seg and r are our line segments
            //seg = (seg[0],seg[1]),(seg[2],seg[3]) r = (r[0],r[1]),(r[2],r[3])
            foreach (var r in rect.LineSegments())
            {
                float o_x = r[0] - seg[0];
                float o_y = r[1] - seg[1];
                float p_x = r[2] - r[0];
                float p_y = r[3] - r[1];
                float q_x = seg[2] - seg[0];
                float q_y = seg[3] - seg[1];
                float s = (-p_y * o_x + p_x * o_y) / (-q_x * p_y + p_x * q_y);
                float t = (q_x * o_y - q_y * o_x) / (-q_x * p_y + p_x * q_y);
                if (s >= 0 && s <= 1 && t >= 0 && t <= 1)
                {
                    float x = r[0] + t * p_x;
                    float y = r[1] + t * p_y;
                    points.Add(new JsonVector2(x, y));
                }
            }
            // A segment through a corner hits two edges at the same point. Distinct removes that
            // repeat using JsonVector2's equality.
            return points.Distinct();
        }

        /// <summary>
        /// Edges are ordered left, YMax side, right, then Y side. Each edge ends where the next one
        /// starts, so the four form a closed loop.
        /// </summary>
        private static float[][] LineSegments(this JsonRect rect)
        {
            var segments = new float[4][];
            segments[0] = new float[] {rect.X, rect.Y, rect.X, rect.YMax};
            segments[1] = new float[] { rect.X, rect.YMax, rect.XMax, rect.YMax };
            segments[2] = new float[] { rect.XMax, rect.YMax, rect.XMax, rect.Y };
            segments[3] = new float[] { rect.XMax, rect.Y, rect.X, rect.Y };
            return segments;
        }

        /// <summary>
        /// Euclidean distance; for example, (0,0) to (3,4) gives 5.
        /// </summary>
        public static float Distance(this JsonVector2 v1, JsonVector2 other)
        {
            float xDist = v1.X - other.X;
            float yDist = v1.Y - other.Y;
            float sqrDist = xDist * xDist + yDist * yDist;
            return (float)Math.Sqrt(sqrDist);
        }

        public static JsonVector2 Lerp(this JsonVector2 firstVector, JsonVector2 secondVector, float frac)
        {
            float x = Lerp(firstVector.X, secondVector.X, frac);
            float y = Lerp(firstVector.Y, secondVector.Y, frac);
            return new JsonVector2(x, y);
        }
        /// <summary>
        /// frac is not clamped: 0 returns the first value, 1 the second, and values outside
        /// extrapolate. Lerp(10, 20, 0.25) gives 12.5.
        /// </summary>
        private static float Lerp(float firstFloat, float secondFloat, float frac)
        {
            return firstFloat * (1 - frac) + secondFloat * frac;
        }
    }
}
