/*
 * Provides two AutoCAD commands. ARCTAN asks for two linear segments on the current UCS XY plane:
 * lines, open or closed polyline segments, xlines or rays. It turns each one into an infinite 2D
 * line and then drags an ArcJig that builds an arc from both lines. While segments are picked,
 * AddTransientRay draws grey highlight rays into the static transientMgr and drawables. Those must
 * be set up by ArcTangent before TrySelectSegment runs, and its finally block erases them. TTpT
 * takes a point, a line and a circle, builds three parabolas as NURBS curves, intersects them, and
 * draws a circle through the point at each intersection.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Runtime;

namespace Talraria.AutoCAD.ArcExtension
{
    public class Commands
    {
        /// <summary>
        /// Shared by ArcTangent and AddTransientRay. They are reassigned at the start of each
        /// ARCTAN run.
        /// </summary>
        static TransientManager transientMgr;
        /// <summary>
        /// Every highlight ray added during one ARCTAN run, kept so the finally block can erase and
        /// dispose each of them.
        /// </summary>
        static List<Drawable> drawables;

        [CommandMethod("ARCTAN")]
        public static void ArcTangent()
        {
            // Get database & editor.
            Document doc = Application.DocumentManager.MdiActiveDocument;
            Database db = doc.Database;
            Editor ed = doc.Editor;

            // Get the UCS
            Matrix3d UCS = ed.CurrentUserCoordinateSystem;

            // Set the UCS plane
            Plane plane = new Plane(UCS.CoordinateSystem3d.Origin, UCS.CoordinateSystem3d.Zaxis); 

            // Initialize transient graphics manager and drawable's container.
            transientMgr = TransientManager.CurrentTransientManager;
            // Set before the try, so the finally block never sees a null list.
            drawables = new List<Drawable>();

            try
            {
                string errMsg;
                Line2d line1;
                Line2d line2;

                // Get line1
                if (!TrySelectSegment(ed,
                                      "\nSélectionnez le premier segment: ",
                                      plane,
                                      out line1,
                                      out errMsg))
                {
                    // errMsg comes from TrySelectSegment, either "*Annuler*" on a cancelled pick
                    // or a message saying the object is off the UCS plane.
                    ed.WriteMessage(errMsg);
                    return;
                }

                // Get line2
                if (!TrySelectSegment(ed,
                                      "\nSélectionnez le second segment: ",
                                      plane,
                                      out line2,
                                      out errMsg))
                {
                    ed.WriteMessage(errMsg);
                    return;
                }

                // Check that lines are not colinear
                if (line1.IsColinearTo(line2))
                {
                    ed.WriteMessage("Les segments sont colinéaires");
                    return;
                }


                // Create the arc.
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    // Dummy arc.
                    using (Arc arc = new Arc())
                    {
                        // Puts the empty arc into the UCS so its normal matches the plane the two
                        // lines were converted in.
                        arc.TransformBy(UCS);

                        // Get jig.
                        ArcJig jig = new ArcJig(arc, line1, line2, plane);

                        // Launch drag.
                        PromptStatus status = PromptStatus.Keyword;
                        // Drag is repeated for as long as the jig returns a keyword. Any other
                        // status, OK or cancel, ends the loop.
                        while (status == PromptStatus.Keyword)
                        {
                            status = ed.Drag(jig).Status;

                            // Condition on right click, cancel & sweep angle.

                            if (status == PromptStatus.OK && arc.EndAngle - arc.StartAngle != 0)
                            {
                                // Only reached on OK with a nonzero sweep, so a zero-length arc or
                                // a cancelled drag adds nothing to the drawing.
                                BlockTableRecord curSpace = (BlockTableRecord) tr.GetObject(db.CurrentSpaceId,
                                    OpenMode.ForWrite);
                                curSpace.AppendEntity(arc);
                                tr.AddNewlyCreatedDBObject(arc, true);
                            }
                        }

                        // Committed even when nothing was appended. In that case the transaction
                        // holds no changes and the using block frees the unused arc.
                        tr.Commit();
                    }
                }
            }
            catch (System.Exception ex)
            {
                ed.WriteMessage("\n" + ex.Message + "\n" + ex.StackTrace);
            }
            finally
            {
                // Erase and dispose drawables, if any.
                if (drawables.Count > 0)
                    foreach (Drawable drawable in drawables)
                    {
                        // The empty IntegerCollection matches the one passed to AddTransient, so
                        // the same viewports are cleared.
                        transientMgr.EraseTransient(drawable, new IntegerCollection());
                        drawable.Dispose();
                    }
            }
        }

        /// <summary>
        /// Returns true with an infinite Line2d in plane coordinates, or false with a message for
        /// the editor. It may add highlight rays, so it needs transientMgr and drawables to be set
        /// up first.
        /// </summary>
        static bool TrySelectSegment(Editor ed, string message, Plane plane, out Line2d line2d, out string errMsg)
        {
            line2d = null;
            errMsg = null;

            // Object selection options.
            PromptEntityOptions options = new PromptEntityOptions(message);
            options.SetRejectMessage(
                "\nL'objet séléctionné n'est pas une droite, une demi droite, une ligne ou une polyligne.");
            // The true flag also accepts classes derived from each of these four types.
            options.AddAllowedClass(typeof(Line), true);
            options.AddAllowedClass(typeof(Polyline), true);
            options.AddAllowedClass(typeof(Xline), true);
            options.AddAllowedClass(typeof(Ray), true);

            // Get the user selection.
            PromptEntityResult userResult = ed.GetEntity(options);
            // Any status other than OK, including a keyword or an empty pick, counts as a cancel.
            if (userResult.Status != PromptStatus.OK)
            {
                errMsg = "*Annuler*";
                return false;
            }

            // Get picked object id.
            ObjectId id = userResult.ObjectId;

            // Get transformation matrix selection coordinates.
            Matrix3d UCS = ed.CurrentUserCoordinateSystem;
            // Despite its name, this matrix maps world coordinates into UCS coordinates. A UCS Z
            // of about zero (below 1e-10) therefore means the point lies on the UCS XY plane.
            Matrix3d WCS = UCS.Inverse();


            // Get back the line2d according to object type.
            using (OpenCloseTransaction tr = new OpenCloseTransaction())
            {
                // Classes are compared exactly, so only the four allowed types reach these
                // branches. Anything else is treated as a polyline.
                if (id.ObjectClass == RXObject.GetClass(typeof(Xline)))
                {
                    Xline xline = (Xline) tr.GetObject(id, OpenMode.ForRead);
                    // Check that SCU wcs z = 0 and that the xline base point is on the UCS xy plane,

                    if ((1e-10 < Math.Abs(xline.BasePoint.TransformBy(WCS).Z)) ||
                        (1e-10 < Math.Abs(xline.UnitDir.TransformBy(WCS).Z)))
                    {
                        errMsg = "La droite n'est pas sur le plan XY du SCU";
                        return false;
                    }

                    // Built from a point and a direction, giving the full infinite line the xline
                    // stands for.
                    line2d = new Line2d(xline.BasePoint.Convert2d(plane), xline.UnitDir.Convert2d(plane));
                }
                else if (id.ObjectClass == RXObject.GetClass(typeof(Ray)))
                {
                    Ray ray = (Ray) tr.GetObject(id, OpenMode.ForRead);

                    // Check that SCU wcs z = 0 and that the ray start point is on the UCS xy plane,
                    if ((1e-10 < Math.Abs(ray.BasePoint.TransformBy(WCS).Z)) ||
                        (1e-10 < Math.Abs(ray.UnitDir.TransformBy(WCS).Z)))
                    {
                        errMsg = "La demi-droite n'est pas sur le plan XY du SCU";
                        return false;
                    }

                    // The 2D line is infinite in both directions, while the ray only goes one way.
                    line2d = new Line2d(ray.BasePoint.Convert2d(plane), ray.UnitDir.Convert2d(plane));

                    // Add transient display to show the handed side.
                    AddTransientRay(ray.BasePoint, ray.UnitDir.Negate());
                }
                else if (id.ObjectClass == RXObject.GetClass(typeof(Line)))
                {
                    Line line = (Line) tr.GetObject(id, OpenMode.ForRead);
                    // Check that SCU wcs z = 0 and that the line is on the UCS xy plane,
                    if ((1e-10 < Math.Abs(line.StartPoint.TransformBy(WCS).Z)) ||
                        (1e-10 < Math.Abs(line.EndPoint.TransformBy(WCS).Z)))
                    {
                        errMsg = "La ligne n'est pas sur le plan XY du SCU";
                        return false;
                    }

                    // The two endpoints define an infinite line, not the segment between them.
                    line2d = new Line2d(line.StartPoint.Convert2d(plane), line.EndPoint.Convert2d(plane));

                    // Add transient display to show the handed side.
                    AddTransientRay(line.StartPoint, line.EndPoint.GetVectorTo(line.StartPoint).GetNormal());
                    // Together with the ray above, this extends the picked line outward past both
                    // of its ends.
                    AddTransientRay(line.EndPoint, line.StartPoint.GetVectorTo(line.EndPoint).GetNormal());
                }
                else
                {
                    Polyline polyline = (Polyline) tr.GetObject(id, OpenMode.ForRead);
                    // Check that pline is on the UCS xy plane,
                    if (!polyline.Normal.IsEqualTo(UCS.CoordinateSystem3d.Zaxis) ||
                        (1e-10 < Math.Abs(polyline.Elevation + Point3d.Origin.TransformBy(WCS).Z)))
                    {
                        errMsg = "La polyligne n'est pas sur le plan XY du SCU";
                        return false;
                    }

                    // PickedPoint is in UCS coordinates, so it is moved to world coordinates
                    // first. With extend set to false, the nearest point stays on the polyline
                    // itself.
                    Point3d nearestPoint = polyline.GetClosestPointTo(userResult.PickedPoint.TransformBy(UCS), false);
                    // The integer part of the parameter at a point is the index of its segment. The
                    // last vertex of an open polyline starts none: the segment before it is taken.
                    int segment = (int) Math.Min(polyline.GetParameterAtPoint(nearestPoint), polyline.EndParam - 1);

                    // Arc segments of the polyline are rejected; only straight segments become
                    // lines.
                    if (polyline.GetSegmentType(segment) != SegmentType.Line)
                    {
                        errMsg = "Le segment sélectionné n'est pas linéaire";
                        return false;
                    }

                    // GetLine extends the 2D segment to an infinite line.
                    line2d = polyline.GetLineSegment2dAt(segment).GetLine();

                    // Add transient display to show the handled side.
                    int next = (segment + 1) % polyline.NumberOfVertices;
                    AddTransientRay(polyline.GetPoint3dAt(segment),
                        polyline.GetPoint3dAt(next).GetVectorTo(polyline.GetPoint3dAt(segment)).GetNormal());
                    AddTransientRay(polyline.GetPoint3dAt(next),
                        polyline.GetPoint3dAt(segment).GetVectorTo(polyline.GetPoint3dAt(next)).GetNormal());
                }

                return true;
            }
        }
        

        private static void AddTransientRay(Point3d point, Vector3d vector)
        {
            // Each highlight ray starts at point and runs along vector, which callers always pass
            // as a unit vector.
            Ray ray = new Ray {BasePoint = point, UnitDir = vector};
            // Colour index 8 draws the helper ray in a muted colour.
            ray.ColorIndex = 8;
            // Kept in the list so ArcTangent's finally block can erase and dispose it.
            drawables.Add(ray);
            transientMgr.AddTransient(ray, TransientDrawingMode.Highlight, 128, new IntegerCollection());
        }

        [CommandMethod("TTpT", CommandFlags.Modal)]
        public void TangentCircles()
        {
            // Sets how far past each focus the parabola arcs reach along their axis, in drawing
            // units. Intersections beyond that reach are not found.
            double FocalOffset = 100;

            // A default Plane is the world XY plane, so this command works in world 2D coordinates
            // rather than the UCS.
            Plane plane = new Plane();
            Point2d Point;
            Line2d L1;
            CircularArc2d CA1;

            Document doc = Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc.Editor;

            // The picked point is the one every resulting circle passes through.
            PromptPointResult pointResult = ed.GetPoint("\nPoint: ");
            if (pointResult.Status != PromptStatus.OK)
                return;
            Point = pointResult.Value.Convert2d(plane);

            // Returning before Commit leaves the transaction uncommitted, so it is aborted when
            // disposed.
            using (Transaction tr = doc.TransactionManager.StartTransaction())
            {
                BlockTableRecord curSpace =
                    (BlockTableRecord) tr.GetObject(doc.Database.CurrentSpaceId, OpenMode.ForWrite);

                // Get the user line
                PromptEntityOptions lineOptions = new PromptEntityOptions("\nLine: ");
                lineOptions.SetRejectMessage("\nL'objet sélectionné n'est pas une ligne.");
                lineOptions.AddAllowedClass(typeof(Line), true);
                PromptEntityResult lineResult = ed.GetEntity(lineOptions);
                if (lineResult.Status != PromptStatus.OK)
                    return;
                // ObjectId.GetObject opens the entity through the top transaction, which is tr.
                Line line = (Line) lineResult.ObjectId.GetObject(OpenMode.ForRead);
                L1 = new Line2d(line.StartPoint.Convert2d(plane), line.EndPoint.Convert2d(plane));

                // Get the user Circle
                PromptEntityOptions circleOptions = new PromptEntityOptions("\nCircle: ");
                circleOptions.SetRejectMessage("\nL'objet sélectionné n'est pas un cercle.");
                circleOptions.AddAllowedClass(typeof(Circle), true);
                PromptEntityResult circleResult = ed.GetEntity(circleOptions);
                if (circleResult.Status != PromptStatus.OK)
                    return;
                Circle circle = (Circle) circleResult.ObjectId.GetObject(OpenMode.ForRead);
                Point2d pt = circle.Center.Convert2d(plane);
                CA1 = new CircularArc2d(pt, circle.Radius);


                // ClosePoint is the foot of the perpendicular from the circle centre to the line.
                // RadVect runs from the line to the centre.
                Point2d ClosePoint = L1.GetClosestPointTo(pt).Point;
                Vector2d RadVect = ClosePoint.GetVectorTo(pt);

                double a = RadVect.Length;
                Vector2d NRadVect = RadVect.GetNormal();

                // a becomes the centre's distance from the line plus the radius. The midpoint of
                // ls2d1 therefore lies halfway between the centre and a copy of the line moved one
                // radius further away.
                a = a + CA1.Radius;
                LineSegment2d ls2d1 = new LineSegment2d(ClosePoint, ClosePoint + (NRadVect * a));

                // A parabola with the circle centre as focus: its points are equally far from the
                // centre and from the moved line.
                NurbCurve2d Com1 = GenVertFocParab(ls2d1.MidPoint, pt, FocalOffset);

                // the closer circle!!!!

                a = a - (CA1.Radius * 2);
                LineSegment2d ls2d2 = new LineSegment2d(ClosePoint, ClosePoint + (NRadVect * a));
                NurbCurve2d Com2 = GenVertFocParab(ls2d2.MidPoint, pt, FocalOffset);

                ClosePoint = L1.GetClosestPointTo(Point).Point;
                LineSegment2d ls2d3 = new LineSegment2d(ClosePoint, Point);
                // Points on Com3 are equally far from the picked point and from the line.
                NurbCurve2d Com3 = GenVertFocParab(ls2d3.MidPoint, Point, FocalOffset);

                // Each point shared by Com1 and Com3 is one curve's focus-to-directrix distance
                // apart from both foci.
                CurveCurveIntersector2d pc = new CurveCurveIntersector2d(Com1, Com3);
                if (pc.NumberOfIntersectionPoints > 0)
                {
                    for (int i = 0; i < pc.NumberOfIntersectionPoints; i++)
                    {
                        Point2d Intersect = pc.GetIntersectionPoint(i);

                        // Each intersection becomes the centre of a new circle in the current
                        // space.
                        ProcessInt(Point, Intersect, tr, curSpace);
                    }
                }

                pc = new CurveCurveIntersector2d(Com2, Com3);
                if (pc.NumberOfIntersectionPoints > 0)
                {
                    for (int i = 0; i < pc.NumberOfIntersectionPoints; i++)
                    {
                        Point2d Intersect = pc.GetIntersectionPoint(i);
                        ProcessInt(Point, Intersect, tr, curSpace);
                    }
                }

                tr.Commit();
            }
        }

        static void ProcessInt(Point2d pt, Point2d Intersect, Transaction tr,
            BlockTableRecord curSpace)
        {
            // The radius is the distance to the picked point, so each circle passes through it.
            double radius = Intersect.GetDistanceTo(pt);
            // Z is fixed at 0 and the normal is world Z, matching the world-plane 2D coordinates
            // used above.
            Point3d Center = new Point3d(Intersect.X, Intersect.Y, 0);

            Circle cir = new Circle(
                Center,
                new Vector3d(0, 0, 1),
                radius);

            // Applies the current layer, colour and other defaults before the circle joins the
            // current space.
            cir.SetDatabaseDefaults();
            curSpace.AppendEntity(cir);

            tr.AddNewlyCreatedDBObject(cir, true);
        }

        /// <summary>
        /// Builds one quadratic Bezier arc of the parabola with vertex Vert and focus Focus. Its
        /// two ends lie FocOffset past the focus along the axis.
        /// </summary>
        private NurbCurve2d GenVertFocParab(Point2d Vert, Point2d Focus, double FocOffset)
        {
            // Clamped degree-2 knots with a single span, so the curve starts and ends on the outer
            // control points.
            var Knots = new KnotCollection
            {
                0.0,
                0.0,
                0.0,
                1.0,
                1.0,
                1.0
            };

            LineSegment2d ls2d = new LineSegment2d(Vert, Focus);

            double FVDist = ls2d.Length;
            Vector2d FocOffsetV = ls2d.Direction * FocOffset;
            Vector2d perpDir = ls2d.Direction.RotateBy(Math.PI / 2);
            // The half-width of the parabola at an axial distance h = FVDist + FocOffset from the
            // vertex is sqrt(4·FVDist·h). For example, FVDist 50 and offset 100 give sqrt(200² −
            // 100²) = sqrt(30000), about 173.2.
            double BarLen = RightTriangleLeg(FocOffset, FVDist * 2);
            var LLinePt = Focus + FocOffsetV;
            Vector2d barDist = perpDir * BarLen; // to get the left and right points

            var CntrlPoints = new Point2dCollection(3);

            // The first end point lies on the parabola, on one side of the axis.
            CntrlPoints.Add(LLinePt + barDist);

            // This is the reflection of LLinePt through the vertex, where the tangents at both end
            // points meet. The curve at t = 0.5 is (P0 + 2·P1 + P2)/4 = Vert.
            CntrlPoints.Add(Vert.ScaleBy(2.0, LLinePt));

            CntrlPoints.Add(LLinePt - barDist);

            return new NurbCurve2d(2, Knots, CntrlPoints, false);
        }

        public double RightTriangleLeg(double HtFromFocus, double FocToDirectrix)
        {
            // The other leg of a right triangle whose hypotenuse is HtFromFocus + FocToDirectrix
            // and whose first leg is HtFromFocus. Both inputs must be non-negative for the square
            // root to be real.
            return Math.Sqrt((HtFromFocus + FocToDirectrix) * (HtFromFocus + FocToDirectrix) -
                             HtFromFocus * HtFromFocus);
        }
    }
}
