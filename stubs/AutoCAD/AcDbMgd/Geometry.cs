// Stand-in of the CAD host's .NET API (Autodesk.AutoCAD.Geometry): plain 2D/3D maths, only the members this project calls.
using System;

namespace Autodesk.AutoCAD.Geometry
{
    public sealed class Tolerance
    {
        public static readonly Tolerance Global = new Tolerance(1e-10, 1e-10);
        public Tolerance(double equalVector, double equalPoint) { EqualVector = equalVector; EqualPoint = equalPoint; }
        public double EqualVector { get; }
        public double EqualPoint { get; }
    }

    public struct Point2d
    {
        public Point2d(double x, double y) { X = x; Y = y; }
        public double X { get; }
        public double Y { get; }
        public static Point2d Origin => new Point2d(0, 0);
        public double GetDistanceTo(Point2d p) => Math.Sqrt((X - p.X) * (X - p.X) + (Y - p.Y) * (Y - p.Y));
        public bool IsEqualTo(Point2d p) => GetDistanceTo(p) <= Tolerance.Global.EqualPoint;
        public bool IsEqualTo(Point2d p, Tolerance t) => GetDistanceTo(p) <= t.EqualPoint;
        public Vector2d GetVectorTo(Point2d p) => p - this;
        public static Vector2d operator -(Point2d a, Point2d b) => new Vector2d(a.X - b.X, a.Y - b.Y);
        public static Point2d operator +(Point2d a, Vector2d b) => new Point2d(a.X + b.X, a.Y + b.Y);
        public static Point2d operator -(Point2d a, Vector2d b) => new Point2d(a.X - b.X, a.Y - b.Y);
        public override string ToString() => "(" + X + "," + Y + ")";
    }

    public struct Vector2d
    {
        public Vector2d(double x, double y) { X = x; Y = y; }
        public double X { get; }
        public double Y { get; }
        public double Length => Math.Sqrt(X * X + Y * Y);
        public double Angle => Math.Atan2(Y, X) < 0 ? Math.Atan2(Y, X) + 2 * Math.PI : Math.Atan2(Y, X);
        public static Vector2d XAxis => new Vector2d(1, 0);
        public double DotProduct(Vector2d v) => X * v.X + Y * v.Y;
        public Vector2d GetNormal() { double l = Length; return l == 0 ? this : new Vector2d(X / l, Y / l); }
        public Vector2d GetPerpendicularVector() => new Vector2d(-Y, X);
        public static Vector2d operator *(Vector2d v, double d) => new Vector2d(v.X * d, v.Y * d);
        public static Vector2d operator *(double d, Vector2d v) => new Vector2d(v.X * d, v.Y * d);
        public static Vector2d operator /(Vector2d v, double d) => new Vector2d(v.X / d, v.Y / d);
        public static Vector2d operator +(Vector2d a, Vector2d b) => new Vector2d(a.X + b.X, a.Y + b.Y);
        public static Vector2d operator -(Vector2d a, Vector2d b) => new Vector2d(a.X - b.X, a.Y - b.Y);
        public static Vector2d operator -(Vector2d a) => new Vector2d(-a.X, -a.Y);
    }

    public struct Point3d
    {
        public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public static Point3d Origin => new Point3d(0, 0, 0);
        public double DistanceTo(Point3d p) => (p - this).Length;
        public bool IsEqualTo(Point3d p) => DistanceTo(p) <= Tolerance.Global.EqualPoint;
        public bool IsEqualTo(Point3d p, Tolerance t) => DistanceTo(p) <= t.EqualPoint;
        public Point2d Convert2d() => new Point2d(X, Y);
        public Vector3d GetVectorTo(Point3d p) => p - this;
        public Point3d TransformBy(Matrix3d m) => m.Apply(this);
        public static Vector3d operator -(Point3d a, Point3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Point3d operator +(Point3d a, Vector3d b) => new Point3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Point3d operator -(Point3d a, Vector3d b) => new Point3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public override string ToString() => "(" + X + "," + Y + "," + Z + ")";
    }

    public struct Vector3d
    {
        public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);
        public static Vector3d XAxis => new Vector3d(1, 0, 0);
        public static Vector3d YAxis => new Vector3d(0, 1, 0);
        public static Vector3d ZAxis => new Vector3d(0, 0, 1);
        public double DotProduct(Vector3d v) => X * v.X + Y * v.Y + Z * v.Z;
        public Vector3d GetNormal() { double l = Length; return l == 0 ? this : new Vector3d(X / l, Y / l, Z / l); }
        public Vector3d GetPerpendicularVector() => new Vector3d(-Y, X, 0);
        public Vector3d TransformBy(Matrix3d m) => m.Apply(new Point3d(X, Y, Z)) - m.Apply(Point3d.Origin);
        public Vector2d Convert2d() => new Vector2d(X, Y);
        public bool IsZeroLength() => Length <= Tolerance.Global.EqualVector;
        public static Vector3d operator *(Vector3d v, double d) => new Vector3d(v.X * d, v.Y * d, v.Z * d);
        public static Vector3d operator *(double d, Vector3d v) => v * d;
        public static Vector3d operator /(Vector3d v, double d) => new Vector3d(v.X / d, v.Y / d, v.Z / d);
        public static Vector3d operator +(Vector3d a, Vector3d b) => new Vector3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vector3d operator -(Vector3d a, Vector3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vector3d operator -(Vector3d a) => new Vector3d(-a.X, -a.Y, -a.Z);
    }

    public struct Scale3d
    {
        public Scale3d(double s) : this(s, s, s) { }
        public Scale3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
    }

    /// <summary>Affine transform, row-major 4x4 of which only the 3x4 part is used.</summary>
    public struct Matrix3d
    {
        readonly double[] _m;
        Matrix3d(double[] m) { _m = m; }
        double[] M => _m ?? new double[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0 };
        public static Matrix3d Identity => new Matrix3d(null);
        public static Matrix3d Displacement(Vector3d v) => new Matrix3d(new[] { 1, 0, 0, v.X, 0, 1, 0, v.Y, 0, 0, 1, v.Z });
        public static Matrix3d Scaling(double s, Point3d c) =>
            new Matrix3d(new[] { s, 0, 0, c.X * (1 - s), 0, s, 0, c.Y * (1 - s), 0, 0, s, c.Z * (1 - s) });
        /// <summary>
        /// Rotates only about an axis parallel to Z through the given point: the axis' X and Y are
        /// ignored, and only the sign of its Z picks the direction, unlike the host, where
        /// Matrix3d.Rotation turns about any axis.
        /// </summary>
        public static Matrix3d Rotation(double angle, Vector3d axis, Point3d c)
        {
            double cos = Math.Cos(angle), sin = Math.Sin(angle);
            if (axis.Z < 0) sin = -sin;
            return new Matrix3d(new[] { cos, -sin, 0, c.X - cos * c.X + sin * c.Y, sin, cos, 0, c.Y - sin * c.X - cos * c.Y, 0, 0, 1, 0 });
        }
        internal Point3d Apply(Point3d p)
        {
            var m = M;
            return new Point3d(m[0] * p.X + m[1] * p.Y + m[2] * p.Z + m[3], m[4] * p.X + m[5] * p.Y + m[6] * p.Z + m[7], m[8] * p.X + m[9] * p.Y + m[10] * p.Z + m[11]);
        }
        public static Matrix3d operator *(Matrix3d a, Matrix3d b)
        {
            var x = a.M; var y = b.M; var r = new double[12];
            for (int row = 0; row < 3; row++)
                for (int col = 0; col < 4; col++)
                    r[row * 4 + col] = x[row * 4] * y[col] + x[row * 4 + 1] * y[4 + col] + x[row * 4 + 2] * y[8 + col] + (col == 3 ? x[row * 4 + 3] : 0);
            return new Matrix3d(r);
        }
    }
}
