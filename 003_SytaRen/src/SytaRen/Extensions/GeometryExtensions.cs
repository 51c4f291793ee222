/*
 * Geometry helpers for Unity's Rect: the distance from a point, points and sub-rectangles placed
 * by fractions of the width and height, the crossing points of a line segment with the rect's
 * edges, and conversion from Bounds. For intersections, LineSegments turns the rect into four
 * edges stored as Vector4 (start in x,y, end in z,w), and each edge is solved against the given
 * segment in parametric form.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace SytaRen.Extensions {
public static class GeometryExtensions {
  /// <summary>
  /// Creates the smallest distance between a <paramref name="point"/>
  /// and a <paramref name="rect"/>
  /// </summary>
  public static float Distance(this Rect rect, Vector2 point) {
    // based on [StackOverflow](https://stackoverflow.com/a/44072274)
    if (point.x < rect.xMin) {
      // For a point left of the rect, the nearest spot is a corner when it is also above or below,
      // otherwise it is the left edge. For example, with a rect from (0,0) to (2,2), the point
      // (-3,-4) measures 5 to the corner (0,0).
      if (point.y < rect.yMin) {
        return (point - new Vector2(rect.xMin, rect.yMin)).magnitude;
      }

      if (point.y > rect.yMax) {
        return (point - new Vector2(rect.xMin, rect.yMax)).magnitude;
      }

      return rect.xMin - point.x;
    } else if (point.x > rect.xMax) {
      if (point.y < rect.yMin) {
        return (point - new Vector2(rect.xMax, rect.yMin)).magnitude;
      }

      if (point.y > rect.yMax) {
        return (point - new Vector2(rect.xMax, rect.yMax)).magnitude;
      }

      return point.x - rect.xMax;
    }

    if (point.y < rect.yMin) {
      return rect.yMin - point.y;
    }

    if (point.y > rect.yMax) {
      return point.y - rect.yMax;
    }

    // A point inside the rect or on its border gives 0.
    return 0;
  }

  /// <inheritdoc cref="RelativeInside(Rect, float, float)"/>
  public static Vector2 RelativeInside(this Rect rect, Vector2 relative) =>
      rect.RelativeInside(relative.x, relative.y);

  /// <summary>
  /// Get a point _x_% of the width and _y_% of the height
  /// from <paramref name="rect"/>'s bottom left point
  /// </summary>
  public static Vector2 RelativeInside(this Rect rect, float x, float y) =>
      new Vector2(rect.xMin + rect.width * x, rect.yMin + rect.height * y);

  /// <summary>
  /// Narrows this rect. This rect definitely won't be taller or wider afterwards.
  /// </summary>
  public static Rect RelativeInside(this Rect rect, Vector2 relativeMin, Vector2 relativeMax) {
    // For example, with xMin 0 and width 10, relativeMin.x 0.1 and relativeMax.x 0.9 give a new x
    // range of 1 to 9.
    var width = rect.width;
    var height = rect.height;
    return Rect.MinMaxRect(
        rect.xMin + width * relativeMin.x,
        rect.yMin + height * relativeMin.y,
        rect.xMax - width * (1 - relativeMax.x),
        rect.yMax - height * (1 - relativeMax.y));
  }

  public static IEnumerable<Vector2> Intersections(this Rect rect, Vector2 lineSegFirst, Vector2 lineSegSecond) =>
      rect.Intersections(new Vector4(lineSegFirst.x, lineSegFirst.y,
                                     lineSegSecond.x, lineSegSecond.y));

  public static IEnumerable<Vector2> Intersections(this Rect rect, Vector4 seg) {
    var intersections = new List<Vector2>();
    foreach (var segment in rect.LineSegments()) {
      // convert to vector form
      float v1x = segment.z - segment.x;
      float v1y = segment.w - segment.y;
      float v2x = seg.z - seg.x;
      float v2y = seg.w - seg.y;

      // based on [StackOverflow](https://stackoverflow.com/a/1968345)
      var s = (-v1y * (segment.x - seg.x) + v1x * (segment.y - seg.y)) /
              (-v2x * v1y + v1x * v2y);
      var t = (v2x * (segment.y - seg.y) - v2y * (segment.x - seg.x)) /
              (-v2x * v1y + v1x * v2y);

      // s is the position along seg and t the position along the edge, so both must lie in [0,1].
      // For parallel lines the shared denominator is zero, so s and t become infinite or NaN and
      // fail these checks, which means collinear overlaps add no point.
      if (s >= 0 && s <= 1 && t >= 0 && t <= 1) {
        var x = segment.x + t * v1x;
        var y = segment.y + t * v1y;
        intersections.Add(new Vector2(x, y));
      }
    }

    // A segment through a corner is found by both edges that meet there, so duplicates are
    // removed.
    return intersections.Distinct();
  }

  /// <summary>
  /// The edges chain corner to corner: left, top, right, bottom.
  /// </summary>
  private static Vector4[] LineSegments(this Rect rect) {
    var res = new Vector4[4];
    res[0] = new Vector4(rect.xMin, rect.yMin, rect.xMin, rect.yMax);
    res[1] = new Vector4(rect.xMin, rect.yMax, rect.xMax, rect.yMax);
    res[2] = new Vector4(rect.xMax, rect.yMax, rect.xMax, rect.yMin);
    res[3] = new Vector4(rect.xMax, rect.yMin, rect.xMin, rect.yMin);

    return res;
  }

  /// <summary>
  /// The implicit Vector3-to-Vector2 conversion drops z, keeping only the x/y extent.
  /// </summary>
  public static Rect ToRect(this Bounds bounds) => new Rect(bounds.min, bounds.size);
}
}
