/*
 * Drags an Arc entity that stays tangent to two 2D lines lying in a given plane and passes through
 * the cursor point. Sampler reads the cursor or a keyword, and Update converts the point into
 * plane coordinates and asks GetTangentArcs for two candidate arcs. GetTangentArcs first calls
 * SetAxis to choose the angle bisector facing the point, then builds the arcs symmetrically about
 * that axis. The keyword advances a counter that switches between the two candidates.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;

namespace Talraria.AutoCAD.ArcExtension
{
    internal class ArcJig : EntityJig
    {
        private Arc arc;
        private Point3d dragPt;
        private Line2d line1;
        private Line2d line2;
        private Line2d axis;
        /// <summary>
        /// Counts keyword presses; Update takes it modulo the candidate count, so with two
        /// candidates each press swaps the arc.
        /// </summary>
        private int index;
        private Plane plane;

        public ArcJig(Arc arc, Line2d line1, Line2d line2, Plane plane)
            : base(arc)
        {
            this.arc = arc;
            this.line1 = line1;
            this.line2 = line2;
            this.plane = plane;
            axis = new Line2d();
        }

        protected override SamplerStatus Sampler(JigPrompts prompts)
        {
            JigPromptPointOptions options = new JigPromptPointOptions(
                "\nSpécifiez un point sur l'arc ou [arc Suivant]: ", "Suivant");
            options.Keywords.Default = "Suivant";
            options.UserInputControls = UserInputControls.NullResponseAccepted;
            PromptPointResult res = prompts.AcquirePoint(options);
            if (res.Status == PromptStatus.Keyword)
            {
                index++;
                return SamplerStatus.OK;
            }
            // An unchanged point returns NoChange, so Update is not run for an identical position.
            if (res.Value.IsEqualTo(dragPt))
            {
                return SamplerStatus.NoChange;
            }
            dragPt = res.Value;
            return SamplerStatus.OK;
        }

        protected override bool Update()
        {
            Point2d pt = dragPt.Convert2d(plane);
            CircularArc2d[] arcs = GetTangentArcs(pt);
            if (arcs == null)
            {
                // With no valid candidate, the arc is kept but given zero sweep, and the jig
                // continues.
                arc.StartAngle = arc.EndAngle = 0;
                return true;
            }
            CircularArc2d a = arcs[index % arcs.Length];
            // The candidate's center is in plane coordinates, so it is lifted to z = 0 and mapped
            // to world space.
            arc.Center = new Point3d(a.Center.X, a.Center.Y, 0)
                .TransformBy(Matrix3d.PlaneToWorld(plane));
            if (a.Radius > 0)
            {
                arc.Radius = a.Radius;
            }
            // CircularArc2d angles are measured from its reference vector; adding that vector's
            // angle expresses them from the 2D X axis.
            arc.StartAngle = a.StartAngle + a.ReferenceVector.Angle;
            arc.EndAngle = a.EndAngle + a.ReferenceVector.Angle;
            return true;
        }

        private void SetAxis(Point2d point)
        {
            // A point on either line, or at their intersection, leaves the axis from the previous
            // call unchanged.
            if (line1.IsOn(point) || line2.IsOn(point)) return;
            if (line1.IsParallelTo(line2))
            {
                // For parallel lines, the axis is the midline: it runs through the midpoint
                // between a point on line1 and its foot on line2, and it points along line1.
                Point2d pt = line1.PointOnLine;
                LineSegment2d seg = new LineSegment2d(
                    pt,
                    line2.GetClosestPointTo(pt).Point);
                axis = new Line2d(seg.MidPoint, line1.Direction);
                return;
            }
            Point2d inter = line1.IntersectWith(line2)[0];
            if (inter.IsEqualTo(point)) return;
            Vector2d ptVec = inter.GetVectorTo(point);
            Vector2d dir1 = line1.Direction;
            Vector2d dir2 = line2.Direction;
            // The sign of each cross product gives the side of the point for each line, and this
            // picks the bisector whose angle holds the point. Example: dir1 (1,0), dir2 (0,1),
            // point vector (1,1): the first test is clockwise (-1) and the second is not (+1), so
            // the axis is dir1 + dir2 = (1,1).
            if (IsClockWise(ptVec, dir1))
            {
                if (IsClockWise(ptVec, dir2))
                {
                    axis = new Line2d(
                        inter,
                        dir1 + dir2.Negate());
                }
                else
                {
                    axis = new Line2d(
                        inter,
                        dir1 + dir2);
                }
            }
            else
            {
                if (IsClockWise(ptVec, dir2))
                {
                    axis = new Line2d(
                        inter,
                        dir1 + dir2);
                }
                else
                {
                    axis = new Line2d(
                        inter,
                        dir1 + dir2.Negate());
                }
            }
        }

        /// <summary>
        /// The 2D cross product is negative when v2 lies clockwise from v1. Example: v1 (1,0), v2
        /// (0,-1) gives -1.
        /// </summary>
        private bool IsClockWise(Vector2d v1, Vector2d v2)
        {
            return (v1.X * v2.Y) - (v2.X * v1.Y) < 0;
        }

        private CircularArc2d[] GetTangentArcs(Point2d point)
        {
            SetAxis(point);
            // The apex is the foot of the point on the axis. pt1 and pt2 are where the
            // perpendicular through the point crosses each line. A null intersection ends the
            // search.
            Line2d perpendicular = axis.GetPerpendicularLine(point);
            Point2d[] inters = axis.IntersectWith(perpendicular);
            if (inters == null)
            {
                return null;
            }
            Point2d apex = inters[0];
            inters = perpendicular.IntersectWith(line1);
            if (inters == null)
            {
                return null;
            }
            Point2d pt1 = inters[0];
            inters = perpendicular.IntersectWith(line2);
            if (inters == null)
            {
                return null;
            }
            Point2d pt2 = inters[0];
            Tolerance tol = new Tolerance(1e-8, 1e-6);
            // When the point is on line1, the circle touches line1 there. Its center is where the
            // normal at pt1 meets the axis. The tangent point on line2 is the mirror of pt1.
            if (point.IsEqualTo(pt1, tol))
            {
                apex = line1
                    .GetPerpendicularLine(pt1)
                    .IntersectWith(axis)[0];
                double r = apex.GetDistanceTo(pt1);
                if (r == 0)
                {
                    return null;
                }
                // apex ± dir are the two places the circle crosses the axis, so the two arcs are
                // the complementary halves between the tangent points. Each is ordered
                // counterclockwise, which is the direction an Arc sweeps.
                Vector2d dir = axis.Direction * r;
                pt2 = pt1.Mirror(axis);
                CircularArc2d arc = new CircularArc2d(pt1, apex - dir, pt2);
                if (arc.IsClockWise)
                {
                    return new[]
                    {
                        new CircularArc2d(pt2, apex - dir, pt1),
                        new CircularArc2d(pt1, apex + dir, pt2)
                    };
                }
                else
                {
                    return new[]
                    {
                        arc,
                        new CircularArc2d(pt2, apex + dir, pt1)
                    };
                }
            }
            // This mirrors the line1 case with the roles of the two lines swapped.
            if (point.IsEqualTo(pt2, tol))
            {
                apex = line2
                    .GetPerpendicularLine(pt2)
                    .IntersectWith(axis)[0];
                double r = apex.GetDistanceTo(pt2);
                if (r == 0)
                {
                    return null;
                }
                Vector2d dir = axis.Direction * r;
                pt1 = pt2.Mirror(axis);
                CircularArc2d arc = new CircularArc2d(pt1, apex - dir, pt2);
                if (arc.IsClockWise)
                {
                    return new[]
                    {
                        new CircularArc2d(pt2, apex - dir, pt1),
                        new CircularArc2d(pt1, apex + dir, pt2)
                    };
                }
                else
                {
                    return new[]
                    {
                        arc,
                        new CircularArc2d(pt2, apex + dir, pt1)
                    };
                }
            }
            double radius;
            if (point.IsEqualTo(apex))
            {
                radius = pt1.GetDistanceTo(apex);
            }
            else
            {
                // The circle on diameter apex–pt1 meets the circle of radius |apex–point| where
                // the tangent from pt1 touches it. Here radius is the tangent length √(|pt1–apex|²
                // − |point–apex|²). By the power of a point, this equals pt1's distance along
                // line1 to a tangency point. Example: with distances 5 and 3, it is 4.
                CircularArc2d arc0 = new CircularArc2d(
                    apex, apex.GetDistanceTo(point));
                LineSegment2d seg = new LineSegment2d(apex, pt1);
                CircularArc2d arc1 = new CircularArc2d(
                    seg.MidPoint, seg.Length / 2);
                Point2d[] tmp = arc0.IntersectWith(arc1);
                if (tmp == null)
                {
                    return null;
                }
                radius = pt1.GetDistanceTo(tmp[0]);
            }
            // The two tangency points lie on line1 on either side of pt1. Each pairs with its
            // mirror on line2 and gives one candidate through the point.
            pt2 = pt1 - line1.Direction * radius;
            pt1 = pt1 + line1.Direction * radius;
            CircularArc2d tangentArc = new CircularArc2d(pt1, point, pt1.Mirror(axis));
            // A clockwise first candidate is rebuilt reversed, and the second is ordered the same
            // way.
            if (tangentArc.IsClockWise)
            {
                return new[]
                {
                    new CircularArc2d(pt1.Mirror(axis), point, pt1),
                    new CircularArc2d(pt2, point, pt2.Mirror(axis))
                };
            }
            else
            {
                return new[]
                {
                    tangentArc,
                    new CircularArc2d(pt2.Mirror(axis), point, pt2)
                };
            }
        }
    }
}
