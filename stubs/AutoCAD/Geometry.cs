// Stand-in for AutoCAD's managed API: Autodesk.AutoCAD.Geometry (points, vectors, translations,
// extents, arcs). Written from what the plug-ins call; see README.
using System;
using System.Globalization;

namespace Autodesk.AutoCAD.Geometry
{
    public struct Point2d
    {
        public Point2d(double x, double y) { X = x; Y = y; }
        public double X { get; }
        public double Y { get; }

        public static Vector2d operator -(Point2d a, Point2d b) { return new Vector2d(a.X - b.X, a.Y - b.Y); }
        public static Point2d operator +(Point2d p, Vector2d v) { return new Point2d(p.X + v.X, p.Y + v.Y); }
    }

    public struct Vector2d
    {
        public Vector2d(double x, double y) { X = x; Y = y; }
        public double X { get; }
        public double Y { get; }

        public static Vector2d operator /(Vector2d v, double d) { return new Vector2d(v.X / d, v.Y / d); }
    }

    public struct Point3d
    {
        public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        public Vector3d GetVectorTo(Point3d p) { return new Vector3d(p.X - X, p.Y - Y, p.Z - Z); }

        /// <summary>
        /// Adds only the translation; AutoCAD's Point3d.TransformBy applies the whole matrix, which
        /// gives the same point here because Matrix3d holds nothing else.
        /// </summary>
        internal Point3d TransformBy(Matrix3d m)
        {
            return new Point3d(X + m.Translation.X, Y + m.Translation.Y, Z + m.Translation.Z);
        }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "({0},{1},{2})", X, Y, Z);
        }
    }

    public struct Vector3d
    {
        public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        public static Vector3d ZAxis { get { return new Vector3d(0, 0, 1); } }
    }

    /// <summary>Only translations can be built, so a translation is all a matrix holds.</summary>
    public struct Matrix3d
    {
        internal Vector3d Translation { get; private set; }

        public static Matrix3d Identity { get { return new Matrix3d(); } }

        public static Matrix3d Displacement(Vector3d v) { return new Matrix3d { Translation = v }; }

        public Matrix3d Inverse()
        {
            return Displacement(new Vector3d(-Translation.X, -Translation.Y, -Translation.Z));
        }
    }

    public struct Extents3d
    {
        public Extents3d(Point3d min, Point3d max) { MinPoint = min; MaxPoint = max; }
        public Point3d MinPoint { get; private set; }
        public Point3d MaxPoint { get; private set; }

        public void TransformBy(Matrix3d m)
        {
            MinPoint = MinPoint.TransformBy(m);
            MaxPoint = MaxPoint.TransformBy(m);
        }

        public override string ToString() { return "(" + MinPoint + "," + MaxPoint + ")"; }
    }

    public class CircularArc3d
    {
        internal CircularArc3d(Point3d center, double radius, Point3d startPoint)
        {
            Center = center; Radius = radius; StartPoint = startPoint;
        }

        public Point3d Center { get; }
        public double Radius { get; }
        public Point3d StartPoint { get; }
    }
}
