// Stands in for VectorLine of Vectrosity, which draws lines on its own canvas. Here a line only
// holds its points and colour; drawing is plain.
using System.Collections.Generic;
using UnityEngine;

namespace Vectrosity
{
    public enum LineType
    {
        Continuous
    }

    public enum Joins
    {
        Fill
    }

    public class VectorLine
    {
        private static Canvas vectorCanvas;

        public VectorLine(string name, List<Vector2> points, float width, LineType lineType)
            : this(name, points, width, lineType, Joins.Fill)
        {
        }

        /// <summary>
        /// The line keeps the given list, so later changes to it change the line.
        /// </summary>
        public VectorLine(string name, List<Vector2> points, float width, LineType lineType, Joins joins)
        {
            points2 = points;
        }

        /// <summary>
        /// The canvas all lines are drawn on, made when first asked for.
        /// </summary>
        public static Canvas canvas
        {
            get
            {
                if (vectorCanvas == null)
                {
                    vectorCanvas = new GameObject("VectorCanvas").AddComponent<Canvas>();
                }
                return vectorCanvas;
            }
        }

        public List<Vector2> points2 { get; set; }

        public Color color { get; set; } = Color.white;

        public bool smoothColor { get; set; }

        public void SetColor(Color color)
        {
            this.color = color;
        }

        /// <summary>
        /// One colour per segment; only drawing would use them.
        /// </summary>
        public void SetColors(List<Color32> lineColors)
        {
        }

        /// <summary>
        /// Replaces the points with a circle of segments + 1 points (the last closes it); the first
        /// point is pointRotation degrees from the positive x axis.
        /// </summary>
        public void MakeCircle(Vector3 origin, float radius, int segments, float pointRotation)
        {
            points2.Clear();
            for (int i = 0; i <= segments; i++)
            {
                float angle = (pointRotation + 360f * i / segments) * Mathf.Deg2Rad;
                points2.Add(new Vector2(origin.x + radius * Mathf.Cos(angle), origin.y + radius * Mathf.Sin(angle)));
            }
        }

        public void Draw()
        {
        }

        public static void Destroy(ref VectorLine line)
        {
            line = null;
        }

        public static void Destroy(List<VectorLine> lines)
        {
            lines.ForEach(line => line.points2.Clear());
        }
    }
}
