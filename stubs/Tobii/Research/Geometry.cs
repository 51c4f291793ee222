// Stands in for Point3D, NormalizedPoint2D and DisplayArea of the Tobii Pro SDK (Tobii.Research):
// points in millimetres or normalized units, and the screen's corners relative to the tracker.
using System;

namespace Tobii.Research
{
    public struct Point3D
    {
        public Point3D(float x, float y, float z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public float X { get; }
        public float Y { get; }
        public float Z { get; }
    }

    public struct NormalizedPoint2D
    {
        public NormalizedPoint2D(float x, float y)
        {
            X = x;
            Y = y;
        }

        public float X { get; }
        public float Y { get; }
    }

    /// <summary>
    /// Width runs from the bottom-left to the bottom-right corner, height from the top-left to the
    /// bottom-left corner.
    /// </summary>
    public class DisplayArea
    {
        public DisplayArea(Point3D topLeft, Point3D bottomLeft, Point3D bottomRight)
        {
            TopLeft = topLeft;
            BottomLeft = bottomLeft;
            BottomRight = bottomRight;
        }

        public Point3D TopLeft { get; }
        public Point3D BottomLeft { get; }
        public Point3D BottomRight { get; }

        public float Width => Distance(BottomLeft, BottomRight);
        public float Height => Distance(TopLeft, BottomLeft);

        private static float Distance(Point3D from, Point3D to)
        {
            float x = to.X - from.X;
            float y = to.Y - from.Y;
            float z = to.Z - from.Z;
            return (float)Math.Sqrt(x * x + y * y + z * z);
        }
    }
}
