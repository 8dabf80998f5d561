// Stand-in for AutoCAD's geometry library (Autodesk.AutoCAD.Geometry): the members the plug-in
// calls, computed for real.
using System;
using System.Collections.Generic;

namespace Autodesk.AutoCAD.Geometry
{
    public struct Tolerance
    {
        internal static readonly Tolerance Global = new Tolerance(1e-10, 1e-10);

        public Tolerance(double equalVector, double equalPoint)
        {
            EqualVector = equalVector;
            EqualPoint = equalPoint;
        }

        internal double EqualVector { get; }
        internal double EqualPoint { get; }
    }

    public struct Vector2d
    {
        public Vector2d(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; }
        public double Y { get; }
        public double Length => Math.Sqrt(X * X + Y * Y);
        /// <summary>Angle from the X axis, counterclockwise, in [0, 2π).</summary>
        public double Angle => Normalize(Math.Atan2(Y, X));

        public Vector2d Negate() => new Vector2d(-X, -Y);
        public Vector2d GetNormal() => this * (1 / Length);
        public Vector2d RotateBy(double angle) => new Vector2d(
            X * Math.Cos(angle) - Y * Math.Sin(angle), X * Math.Sin(angle) + Y * Math.Cos(angle));
        internal Vector2d Perpendicular => new Vector2d(-Y, X);
        internal double DotProduct(Vector2d v) => X * v.X + Y * v.Y;
        internal double CrossProduct(Vector2d v) => X * v.Y - Y * v.X;
        internal static double Normalize(double angle) => (angle % (2 * Math.PI) + 2 * Math.PI) % (2 * Math.PI);

        public static Vector2d operator +(Vector2d a, Vector2d b) => new Vector2d(a.X + b.X, a.Y + b.Y);
        public static Vector2d operator *(Vector2d v, double factor) => new Vector2d(v.X * factor, v.Y * factor);
    }

    public struct Point2d
    {
        public Point2d(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; }
        public double Y { get; }

        public bool IsEqualTo(Point2d point) => IsEqualTo(point, Tolerance.Global);
        public bool IsEqualTo(Point2d point, Tolerance tolerance) => GetDistanceTo(point) <= tolerance.EqualPoint;
        public double GetDistanceTo(Point2d point) => GetVectorTo(point).Length;
        public Vector2d GetVectorTo(Point2d point) => new Vector2d(point.X - X, point.Y - Y);
        public Point2d Mirror(Line2d line) => this + GetVectorTo(line.GetClosestPointTo(this).Point) * 2;
        public Point2d ScaleBy(double factor, Point2d center) => center + center.GetVectorTo(this) * factor;

        public static Point2d operator +(Point2d p, Vector2d v) => new Point2d(p.X + v.X, p.Y + v.Y);
        public static Point2d operator -(Point2d p, Vector2d v) => p + v.Negate();
    }

    public struct Vector3d
    {
        public Vector3d(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        internal double Length => Math.Sqrt(DotProduct(this));

        public Vector3d TransformBy(Matrix3d matrix) => matrix.Apply(X, Y, Z, 0);
        public Vector2d Convert2d(Plane plane) => new Vector2d(DotProduct(plane.XAxis), DotProduct(plane.YAxis));
        public Vector3d Negate() => new Vector3d(-X, -Y, -Z);
        public Vector3d GetNormal() => new Vector3d(X / Length, Y / Length, Z / Length);
        public bool IsEqualTo(Vector3d v) =>
            new Vector3d(v.X - X, v.Y - Y, v.Z - Z).Length <= Tolerance.Global.EqualVector;
        internal double DotProduct(Vector3d v) => X * v.X + Y * v.Y + Z * v.Z;
        internal Vector3d CrossProduct(Vector3d v) =>
            new Vector3d(Y * v.Z - Z * v.Y, Z * v.X - X * v.Z, X * v.Y - Y * v.X);
    }

    public struct Point3d
    {
        public static readonly Point3d Origin = new Point3d(0, 0, 0);

        public Point3d(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        public bool IsEqualTo(Point3d point) => GetVectorTo(point).Length <= Tolerance.Global.EqualPoint;
        public Point3d TransformBy(Matrix3d matrix)
        {
            Vector3d v = matrix.Apply(X, Y, Z, 1);
            return new Point3d(v.X, v.Y, v.Z);
        }
        public Point2d Convert2d(Plane plane)
        {
            Vector2d v = plane.Origin.GetVectorTo(this).Convert2d(plane);
            return new Point2d(v.X, v.Y);
        }
        public Vector3d GetVectorTo(Point3d point) => new Vector3d(point.X - X, point.Y - Y, point.Z - Z);
    }

    /// <summary>
    /// This stub holds only an origin and a Z axis; AutoCAD's CoordinateSystem3d also carries the X
    /// and Y axes.
    /// </summary>
    public struct CoordinateSystem3d
    {
        internal CoordinateSystem3d(Point3d origin, Vector3d zAxis)
        {
            Origin = origin;
            Zaxis = zAxis;
        }

        public Point3d Origin { get; }
        public Vector3d Zaxis { get; }
    }

    /// <summary>An affine transform, stored as a 4×4 matrix acting on column vectors.</summary>
    public struct Matrix3d
    {
        private readonly double[,] m;

        private Matrix3d(double[,] m)
        {
            this.m = m;
        }

        internal static Matrix3d Identity => new Matrix3d(new double[,] { { 1, 0, 0, 0 }, { 0, 1, 0, 0 }, { 0, 0, 1, 0 }, { 0, 0, 0, 1 } });

        public CoordinateSystem3d CoordinateSystem3d => new CoordinateSystem3d(
            Point3d.Origin.TransformBy(this), new Vector3d(m[0, 2], m[1, 2], m[2, 2]));

        public static Matrix3d PlaneToWorld(Plane plane)
        {
            Vector3d[] columns = { plane.XAxis, plane.YAxis, plane.Normal, Point3d.Origin.GetVectorTo(plane.Origin) };
            Matrix3d result = Identity;
            for (int j = 0; j < 4; j++)
            {
                result.m[0, j] = columns[j].X;
                result.m[1, j] = columns[j].Y;
                result.m[2, j] = columns[j].Z;
            }
            return result;
        }

        /// <summary>Gauss-Jordan elimination with partial pivoting.</summary>
        public Matrix3d Inverse()
        {
            double[,] a = (double[,]) m.Clone();
            double[,] r = Identity.m;
            for (int c = 0; c < 4; c++)
            {
                int p = c;
                for (int i = c + 1; i < 4; i++)
                    if (Math.Abs(a[i, c]) > Math.Abs(a[p, c])) p = i;
                for (int j = 0; j < 4; j++)
                {
                    (a[c, j], a[p, j]) = (a[p, j], a[c, j]);
                    (r[c, j], r[p, j]) = (r[p, j], r[c, j]);
                }
                double d = a[c, c];
                for (int j = 0; j < 4; j++)
                {
                    a[c, j] /= d;
                    r[c, j] /= d;
                }
                for (int i = 0; i < 4; i++)
                {
                    double f = a[i, c];
                    if (i == c) continue;
                    for (int j = 0; j < 4; j++)
                    {
                        a[i, j] -= f * a[c, j];
                        r[i, j] -= f * r[c, j];
                    }
                }
            }
            return new Matrix3d(r);
        }

        internal Vector3d Apply(double x, double y, double z, double w) => new Vector3d(
            m[0, 0] * x + m[0, 1] * y + m[0, 2] * z + m[0, 3] * w,
            m[1, 0] * x + m[1, 1] * y + m[1, 2] * z + m[1, 3] * w,
            m[2, 0] * x + m[2, 1] * y + m[2, 2] * z + m[2, 3] * w);
    }

    public class Plane
    {
        public Plane() : this(Point3d.Origin, new Vector3d(0, 0, 1))
        {
        }

        public Plane(Point3d origin, Vector3d normal)
        {
            Origin = origin;
            Normal = normal.GetNormal();
            // The in-plane X axis follows the arbitrary axis rule, as an arc's does, so that 2D
            // angles in the plane are the arc's angles.
            Vector3d reference = Math.Abs(Normal.X) < 1.0 / 64 && Math.Abs(Normal.Y) < 1.0 / 64
                ? new Vector3d(0, 1, 0)
                : new Vector3d(0, 0, 1);
            XAxis = reference.CrossProduct(Normal).GetNormal();
            YAxis = Normal.CrossProduct(XAxis);
        }

        internal Point3d Origin { get; }
        internal Vector3d Normal { get; }
        internal Vector3d XAxis { get; }
        internal Vector3d YAxis { get; }
    }

    public class PointOnCurve2d
    {
        internal PointOnCurve2d(Point2d point)
        {
            Point = point;
        }

        public Point2d Point { get; }
    }

    /// <summary>An unbounded line; its direction is a unit vector.</summary>
    public class Line2d
    {
        public Line2d() : this(new Point2d(0, 0), new Vector2d(1, 0))
        {
        }

        public Line2d(Point2d point1, Point2d point2) : this(point1, point1.GetVectorTo(point2))
        {
        }

        public Line2d(Point2d point, Vector2d direction)
        {
            PointOnLine = point;
            Direction = direction.GetNormal();
        }

        public Point2d PointOnLine { get; }
        public Vector2d Direction { get; }

        public bool IsOn(Point2d point) => GetClosestPointTo(point).Point.IsEqualTo(point);
        public bool IsParallelTo(Line2d line) =>
            Math.Abs(Direction.CrossProduct(line.Direction)) <= Tolerance.Global.EqualVector;
        public bool IsColinearTo(Line2d line) => IsParallelTo(line) && IsOn(line.PointOnLine);
        public PointOnCurve2d GetClosestPointTo(Point2d point) => new PointOnCurve2d(
            PointOnLine + Direction * PointOnLine.GetVectorTo(point).DotProduct(Direction));
        public Line2d GetPerpendicularLine(Point2d point) => new Line2d(point, Direction.Perpendicular);

        public Point2d[] IntersectWith(Line2d line)
        {
            if (IsParallelTo(line))
            {
                return null;
            }
            double t = PointOnLine.GetVectorTo(line.PointOnLine).CrossProduct(line.Direction) /
                       Direction.CrossProduct(line.Direction);
            return new[] { PointOnLine + Direction * t };
        }
    }

    public class LineSegment2d
    {
        public LineSegment2d(Point2d startPoint, Point2d endPoint)
        {
            StartPoint = startPoint;
            EndPoint = endPoint;
        }

        internal Point2d StartPoint { get; }
        internal Point2d EndPoint { get; }
        public Point2d MidPoint => StartPoint + StartPoint.GetVectorTo(EndPoint) * 0.5;
        public double Length => StartPoint.GetDistanceTo(EndPoint);
        /// <summary>The unit vector from the start to the end.</summary>
        public Vector2d Direction => StartPoint.GetVectorTo(EndPoint).GetNormal();

        public Line2d GetLine() => new Line2d(StartPoint, EndPoint);
    }

    /// <summary>
    /// A circular arc from the end of its reference vector, turning by EndAngle (from StartAngle 0)
    /// counterclockwise, or clockwise when IsClockWise.
    /// </summary>
    public class CircularArc2d
    {
        public CircularArc2d(Point2d center, double radius)
        {
            Center = center;
            Radius = radius;
            ReferenceVector = new Vector2d(1, 0);
            EndAngle = 2 * Math.PI;
        }

        public CircularArc2d(Point2d startPoint, Point2d point, Point2d endPoint)
        {
            // The centre is the circumcentre of the three points; their turn gives the direction.
            Vector2d b = startPoint.GetVectorTo(point);
            Vector2d c = startPoint.GetVectorTo(endPoint);
            double d = 2 * b.CrossProduct(c);
            Center = startPoint + new Vector2d(
                c.Y * b.DotProduct(b) - b.Y * c.DotProduct(c),
                b.X * c.DotProduct(c) - c.X * b.DotProduct(b)) * (1 / d);
            Radius = Center.GetDistanceTo(startPoint);
            IsClockWise = d < 0;
            ReferenceVector = Center.GetVectorTo(startPoint).GetNormal();
            EndAngle = AngleFromStart(endPoint);
        }

        public Point2d Center { get; }
        public double Radius { get; }
        public bool IsClockWise { get; }
        public Vector2d ReferenceVector { get; }
        public double StartAngle => 0;
        public double EndAngle { get; }

        /// <summary>The crossings of the two arcs, or null where there is none.</summary>
        public Point2d[] IntersectWith(CircularArc2d arc)
        {
            Vector2d v = Center.GetVectorTo(arc.Center);
            double d = v.Length;
            double a = (d * d + Radius * Radius - arc.Radius * arc.Radius) / (2 * d);
            double h = Math.Sqrt(Radius * Radius - a * a);
            if (d == 0 || double.IsNaN(h))
            {
                return null;
            }
            Point2d foot = Center + v * (a / d);
            Vector2d offset = v.Perpendicular * (h / d);
            List<Point2d> points = new List<Point2d>();
            foreach (Point2d p in h == 0 ? new[] { foot } : new[] { foot + offset, foot - offset })
            {
                if (Contains(p) && arc.Contains(p)) points.Add(p);
            }
            return points.Count == 0 ? null : points.ToArray();
        }

        internal Point2d GetClosestPointTo(Point2d point)
        {
            if (Contains(point))
            {
                return Center + Center.GetVectorTo(point).GetNormal() * Radius;
            }
            Point2d start = Center + ReferenceVector * Radius;
            Point2d end = Center + ReferenceVector.RotateBy(IsClockWise ? -EndAngle : EndAngle) * Radius;
            return point.GetDistanceTo(start) < point.GetDistanceTo(end) ? start : end;
        }

        /// <summary>The turn from the start to the direction of the point, in the arc's direction.</summary>
        internal double AngleFromStart(Point2d point)
        {
            double angle = Center.GetVectorTo(point).Angle - ReferenceVector.Angle;
            return Vector2d.Normalize(IsClockWise ? -angle : angle);
        }

        private bool Contains(Point2d point) => AngleFromStart(point) <= EndAngle + Tolerance.Global.EqualVector;
    }

    public class KnotCollection : List<double>
    {
    }

    public class Point2dCollection : List<Point2d>
    {
        public Point2dCollection(int capacity) : base(capacity)
        {
        }
    }

    public class IntegerCollection : List<int>
    {
    }

    /// <summary>A non-rational B-spline, evaluated with de Boor's algorithm.</summary>
    public class NurbCurve2d
    {
        private readonly int degree;
        private readonly double[] knots;
        private readonly Point2d[] points;

        // The plug-in builds open curves only; periodic is not used to wrap the control points.
        public NurbCurve2d(int degree, KnotCollection knots, Point2dCollection controlPoints, bool periodic)
        {
            this.degree = degree;
            this.knots = knots.ToArray();
            points = controlPoints.ToArray();
        }

        internal double StartParameter => knots[degree];
        internal double EndParameter => knots[points.Length];

        internal Point2d EvaluatePoint(double u)
        {
            int k = degree;
            while (k < points.Length - 1 && u >= knots[k + 1]) k++;
            Point2d[] d = new Point2d[degree + 1];
            Array.Copy(points, k - degree, d, 0, degree + 1);
            for (int r = 1; r <= degree; r++)
            {
                for (int j = degree; j >= r; j--)
                {
                    int i = j + k - degree;
                    double alpha = (u - knots[i]) / (knots[i + degree + 1 - r] - knots[i]);
                    d[j] = d[j - 1] + d[j - 1].GetVectorTo(d[j]) * alpha;
                }
            }
            return d[degree];
        }
    }

    /// <summary>
    /// Finds where two curves cross: the crossings of fine polylines along them, each refined by
    /// Newton's method on the two curve parameters.
    /// </summary>
    public class CurveCurveIntersector2d
    {
        private const int Steps = 256;
        private readonly List<Point2d> points = new List<Point2d>();

        /// <summary>
        /// Crossings are found only where the two 256-chord sampled polylines cross. A touch
        /// without a crossing, or two crossings between the same pair of samples, is missed, unlike
        /// in AutoCAD, which also reports tangent points.
        /// </summary>
        public CurveCurveIntersector2d(NurbCurve2d curve1, NurbCurve2d curve2)
        {
            double du = (curve1.EndParameter - curve1.StartParameter) / Steps;
            double dv = (curve2.EndParameter - curve2.StartParameter) / Steps;
            Point2d[] along1 = new Point2d[Steps + 1];
            Point2d[] along2 = new Point2d[Steps + 1];
            for (int i = 0; i <= Steps; i++)
            {
                along1[i] = curve1.EvaluatePoint(curve1.StartParameter + i * du);
                along2[i] = curve2.EvaluatePoint(curve2.StartParameter + i * dv);
            }
            for (int i = 0; i < Steps; i++)
            {
                Point2d a = along1[i];
                Vector2d ab = a.GetVectorTo(along1[i + 1]);
                for (int j = 0; j < Steps; j++)
                {
                    Point2d c = along2[j];
                    Vector2d cd = c.GetVectorTo(along2[j + 1]);
                    double denominator = ab.CrossProduct(cd);
                    double s = a.GetVectorTo(c).CrossProduct(cd) / denominator;
                    double t = a.GetVectorTo(c).CrossProduct(ab) / denominator;
                    if (denominator == 0 || s < 0 || s > 1 || t < 0 || t > 1) continue;
                    Point2d p = Refine(curve1, curve2, curve1.StartParameter + (i + s) * du,
                        curve2.StartParameter + (j + t) * dv);
                    if (!points.Exists(q => q.GetDistanceTo(p) < 1e-6)) points.Add(p);
                }
            }
        }

        public int NumberOfIntersectionPoints => points.Count;

        public Point2d GetIntersectionPoint(int index) => points[index];

        private static Point2d Refine(NurbCurve2d curve1, NurbCurve2d curve2, double u, double v)
        {
            const double h = 1e-7;
            for (int n = 0; n < 20; n++)
            {
                Vector2d f = curve2.EvaluatePoint(v).GetVectorTo(curve1.EvaluatePoint(u));
                Vector2d fu = curve1.EvaluatePoint(u).GetVectorTo(curve1.EvaluatePoint(u + h)) * (1 / h);
                Vector2d fv = curve2.EvaluatePoint(v + h).GetVectorTo(curve2.EvaluatePoint(v)) * (1 / h);
                double det = fu.CrossProduct(fv);
                if (f.Length < 1e-12 || det == 0) break;
                u -= f.CrossProduct(fv) / det;
                v -= fu.CrossProduct(f) / det;
            }
            return curve1.EvaluatePoint(u);
        }
    }
}
