// Stand-in for AutoCAD's drawing database (Autodesk.AutoCAD.DatabaseServices): one model space of
// entities, the transactions that open and add them, and the entities the plug-in reads or draws.
// An entity prints as a line of the console's drawing file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum OpenMode
    {
        ForRead,
        ForWrite
    }

    public enum SegmentType
    {
        Line,
        Arc
    }

    public struct ObjectId
    {
        private readonly DBObject target;

        internal ObjectId(DBObject target)
        {
            this.target = target;
        }

        public RXClass ObjectClass => RXObject.GetClass(target.GetType());

        /// <summary>
        /// The mode is ignored and no transaction is needed: the object itself comes back. AutoCAD
        /// opens it through the top transaction and fails where none is active.
        /// </summary>
        public DBObject GetObject(OpenMode mode) => target;
    }

    public class Database
    {
        public TransactionManager TransactionManager { get; } = new TransactionManager();
        /// <summary>
        /// Always model space here; in AutoCAD the current space can also be a paper space layout.
        /// </summary>
        public ObjectId CurrentSpaceId => ModelSpace.ObjectId;
        internal BlockTableRecord ModelSpace { get; } = new BlockTableRecord();
    }

    public class TransactionManager
    {
        internal TransactionManager()
        {
        }

        public Transaction StartTransaction() => new Transaction();
    }

    /// <summary>Objects added through it leave the drawing again unless it is committed.</summary>
    public class Transaction : IDisposable
    {
        private readonly List<Entity> added = new List<Entity>();
        private bool committed;

        /// <summary>
        /// An object asked for ForRead can still be changed here; in AutoCAD changing an object
        /// opened for read fails.
        /// </summary>
        public DBObject GetObject(ObjectId id, OpenMode mode) => id.GetObject(mode);

        public void AddNewlyCreatedDBObject(DBObject obj, bool add)
        {
            if (add && obj is Entity entity) added.Add(entity);
        }

        public void Commit() => committed = true;

        public void Dispose()
        {
            // Only entities added through this transaction are taken back here. AutoCAD's abort
            // also undoes changes made to objects opened through it.
            if (!committed) added.ForEach(entity => entity.Owner.Entities.Remove(entity));
        }
    }

    public class OpenCloseTransaction : Transaction
    {
    }

    public class DBObject : Drawable
    {
        internal DBObject()
        {
            ObjectId = new ObjectId(this);
        }

        internal ObjectId ObjectId { get; }

        internal static string Format(double value) => value.ToString(CultureInfo.InvariantCulture);
        internal static string Format(Point3d p) => $"{Format(p.X)},{Format(p.Y)},{Format(p.Z)}";
        internal static string Format(Vector3d v) => Format(new Point3d(v.X, v.Y, v.Z));
        internal static string Degrees(double radians) => Format(Vector2d.Normalize(radians) * 180 / Math.PI);
    }

    public class BlockTableRecord : DBObject
    {
        internal List<Entity> Entities { get; } = new List<Entity>();

        public ObjectId AppendEntity(Entity entity)
        {
            entity.Owner = this;
            Entities.Add(entity);
            return entity.ObjectId;
        }
    }

    public abstract class Entity : DBObject
    {
        /// <summary>256 is the colour of the entity's layer, the database's current colour.</summary>
        public int ColorIndex { get; set; } = 256;
        internal BlockTableRecord Owner { get; set; }

        /// <summary>
        /// Only the colour is reset here; AutoCAD's SetDatabaseDefaults also applies the current
        /// layer, linetype and the other database defaults.
        /// </summary>
        public void SetDatabaseDefaults() => ColorIndex = 256;

        /// <summary>The point of the entity nearest to a point, both seen from above.</summary>
        internal abstract Point2d GetClosestPointTo(Point2d point);

        internal static Point2d To2d(Point3d point) => new Point2d(point.X, point.Y);

        /// <summary>The point nearest to a point on start + t * vector, with t between min and max.</summary>
        internal static Point2d Nearest(Point2d start, Vector2d vector, Point2d point, double min, double max) =>
            start + vector * Math.Clamp(start.GetVectorTo(point).DotProduct(vector) / vector.DotProduct(vector), min, max);
    }

    public class Line : Entity
    {
        public Point3d StartPoint { get; set; }
        public Point3d EndPoint { get; set; }

        internal override Point2d GetClosestPointTo(Point2d point) =>
            Nearest(To2d(StartPoint), To2d(StartPoint).GetVectorTo(To2d(EndPoint)), point, 0, 1);

        public override string ToString() => $"LINE {Format(StartPoint)} {Format(EndPoint)}";
    }

    public class Xline : Entity
    {
        public Point3d BasePoint { get; set; }
        public Vector3d UnitDir { get; set; }

        internal override Point2d GetClosestPointTo(Point2d point) =>
            Nearest(To2d(BasePoint), new Vector2d(UnitDir.X, UnitDir.Y), point, double.NegativeInfinity, double.PositiveInfinity);

        public override string ToString() => $"XLINE {Format(BasePoint)} {Format(UnitDir)}";
    }

    public class Ray : Entity
    {
        public Point3d BasePoint { get; set; }
        public Vector3d UnitDir { get; set; }

        internal override Point2d GetClosestPointTo(Point2d point) =>
            Nearest(To2d(BasePoint), new Vector2d(UnitDir.X, UnitDir.Y), point, 0, double.PositiveInfinity);

        public override string ToString() => $"RAY {Format(BasePoint)} {Format(UnitDir)}";
    }

    public class Circle : Entity
    {
        public Circle(Point3d center, Vector3d normal, double radius)
        {
            Center = center;
            Normal = normal;
            Radius = radius;
        }

        public Point3d Center { get; }
        public Vector3d Normal { get; }
        public double Radius { get; }

        internal override Point2d GetClosestPointTo(Point2d point) =>
            new CircularArc2d(To2d(Center), Radius).GetClosestPointTo(point);

        public override string ToString() => $"CIRCLE {Format(Center)} {Format(Radius)}";
    }

    /// <summary>An arc counterclockwise from StartAngle to EndAngle, measured in its plane from its X axis.</summary>
    public class Arc : Entity
    {
        public Point3d Center { get; set; }
        public Vector3d Normal { get; set; } = new Vector3d(0, 0, 1);
        public double Radius { get; set; }
        public double StartAngle { get; set; }
        public double EndAngle { get; set; }

        public void TransformBy(Matrix3d transform)
        {
            Point3d start = PointAt(StartAngle).TransformBy(transform);
            Point3d end = PointAt(EndAngle).TransformBy(transform);
            Center = Center.TransformBy(transform);
            Normal = Normal.TransformBy(transform).GetNormal();
            Radius = Center.GetVectorTo(start).Length;
            Plane plane = new Plane(Center, Normal);
            StartAngle = Center.GetVectorTo(start).Convert2d(plane).Angle;
            EndAngle = Center.GetVectorTo(end).Convert2d(plane).Angle;
        }

        internal override Point2d GetClosestPointTo(Point2d point) => new CircularArc2d(
            To2d(PointAt(StartAngle)),
            To2d(PointAt(StartAngle + Vector2d.Normalize(EndAngle - StartAngle) / 2)),
            To2d(PointAt(EndAngle))).GetClosestPointTo(point);

        private Point3d PointAt(double angle) =>
            new Point3d(Radius * Math.Cos(angle), Radius * Math.Sin(angle), 0)
                .TransformBy(Matrix3d.PlaneToWorld(new Plane(Center, Normal)));

        public override string ToString() =>
            $"ARC {Format(Center)} {Format(Radius)} {Degrees(StartAngle)} {Degrees(EndAngle)}";
    }

    /// <summary>A polyline in the world XY plane; a vertex's bulge is the tangent of a quarter of the
    /// turn of the segment that starts there, zero for a straight one.</summary>
    public class Polyline : Entity
    {
        internal List<Point2d> Vertices { get; } = new List<Point2d>();
        internal List<double> Bulges { get; } = new List<double>();
        /// <summary>
        /// Normal and elevation are fixed here, to the world Z axis and 0; AutoCAD lets both be
        /// set.
        /// </summary>
        public Vector3d Normal { get; } = new Vector3d(0, 0, 1);
        public double Elevation { get; }
        public int NumberOfVertices => Vertices.Count;
        // Polylines here are open.
        public double EndParam => Vertices.Count - 1;

        public Point3d GetPoint3dAt(int index) => new Point3d(Vertices[index].X, Vertices[index].Y, Elevation);
        public SegmentType GetSegmentType(int index) => Bulges[index] == 0 ? SegmentType.Line : SegmentType.Arc;
        public LineSegment2d GetLineSegment2dAt(int index) => new LineSegment2d(Vertices[index], Vertices[index + 1]);

        // The plug-in asks with extend false: the polyline is not extended.
        public Point3d GetClosestPointTo(Point3d givenPoint, bool extend)
        {
            // extend is ignored here; in AutoCAD true lets the nearest point fall on the extension
            // of the curve.
            Point2d p = GetClosestPointTo(To2d(givenPoint), out _);
            return new Point3d(p.X, p.Y, Elevation);
        }

        /// <summary>The index of the segment holding the point, plus the fraction of it travelled.</summary>
        public double GetParameterAtPoint(Point3d point)
        {
            // A point off the polyline is moved to its nearest point on it here; AutoCAD's
            // GetParameterAtPoint fails for a point not on the curve.
            GetClosestPointTo(To2d(point), out double parameter);
            return parameter;
        }

        internal override Point2d GetClosestPointTo(Point2d point) => GetClosestPointTo(point, out _);

        private Point2d GetClosestPointTo(Point2d point, out double parameter)
        {
            Point2d best = Vertices[0];
            parameter = 0;
            for (int i = 0; i + 1 < Vertices.Count; i++)
            {
                Point2d nearest;
                double fraction;
                Vector2d chord = Vertices[i].GetVectorTo(Vertices[i + 1]);
                if (Bulges[i] == 0)
                {
                    nearest = Nearest(Vertices[i], chord, point, 0, 1);
                    fraction = Vertices[i].GetDistanceTo(nearest) / chord.Length;
                }
                else
                {
                    // The middle of the arc lies off the middle of the chord, to its right for a
                    // counterclockwise bulge, by the bulge times half the chord.
                    Point2d middle = Vertices[i] + chord * 0.5 + chord.Perpendicular.Negate() * (Bulges[i] / 2);
                    CircularArc2d arc = new CircularArc2d(Vertices[i], middle, Vertices[i + 1]);
                    nearest = arc.GetClosestPointTo(point);
                    fraction = arc.AngleFromStart(nearest) / arc.EndAngle;
                }
                if (nearest.GetDistanceTo(point) < best.GetDistanceTo(point))
                {
                    best = nearest;
                    parameter = i + fraction;
                }
            }
            return best;
        }

        public override string ToString() => "PLINE " + string.Join(" ",
            Vertices.Select((v, i) => $"{Format(v.X)},{Format(v.Y)},{Format(Bulges[i])}"));
    }
}
