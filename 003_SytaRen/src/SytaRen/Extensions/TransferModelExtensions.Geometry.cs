using System;
using SytaRen.TransferModel.Basic;
using SytaRen.TransferModel.Extensions;
using UnityEngine;

namespace SytaRen.Extensions
{
    public static partial class TransferModelExtensions
    {
        public static JsonRect ToJsonRect(this Rect rect)
        {
            return new JsonRect(rect.x, rect.y, rect.width, rect.height);
        }

        public static Rect ToUnityRect(this JsonRect rect)
        {
            return new Rect(rect.X, rect.Y, rect.Width, rect.Height);
        }

        public static JsonVector2 ToJsonVector(this Vector2 v)
        {
            return new JsonVector2(v.x, v.y);
        }

        public static JsonVector2 ToJsonVector(this Vector2? v)
        {
            if (v != null)
            {
                return ToJsonVector(v.Value);
            }
            else return null;
        }

        public static Vector2 ToUnityVector(this JsonVector2 v)
        {
            return new Vector2(v.X, v.Y);
        }

        /// <summary>
        /// Returns the relative position [f(x) = x / width] within rectInside given to the bounds of rect.
        /// If the rectInside doesn't lie within rect, some results will be outside of [0, 1].
        /// </summary>
        /// <param name="rect">The bounds.</param>
        /// <param name="rectInside">The rect within the bounds. May be partially or completely outside of rect.</param>
        public static JsonRect Normalize(this JsonRect rect, JsonRect rectInside)
        {
            // Converts the two opposite corners separately and rebuilds width and height from
            // their difference.
            var minCorner = rect.Normalize(new JsonVector2(rectInside.X, rectInside.Y));
            var maxCorner = rect.Normalize(new JsonVector2(rectInside.XMax, rectInside.YMax));

            // Example: bounds (0,0,200,100) with inner (50,25,100,50) gives (0.25,0.25,0.5,0.5).
            return new JsonRect(minCorner.X, minCorner.Y, maxCorner.X-minCorner.X, maxCorner.Y-minCorner.Y);
        }
    }
}
