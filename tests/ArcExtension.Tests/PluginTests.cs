/*
 * Drives the ArcExtension plug-in end to end through Host.Run, with a drawing given as text, typed
 * answers as the console input, and the transcript as the only result. Run supplies the plug-in
 * path and the input, and Printed pulls the numbers of the entities listed once input runs out.
 * ToLine and AssertTangentArc then check a drawn arc against the picked lines and point. Each fact
 * asserts on messages, on the transient rays written to the transcript, or on the final arcs and
 * circles.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using ArcExtension;
using Autodesk.AutoCAD;
using Xunit;

namespace ArcExtension.Tests
{
    /// <summary>
    /// Each test runs the console as a user would: the plug-in loaded into a drawing, then typed
    /// lines; it reads the transcript and the drawing printed at the end.
    /// </summary>
    public class PluginTests
    {
        /// <summary>
        /// Absolute tolerance in drawing units for every distance and radius compared below.
        /// </summary>
        private const double Tol = 1e-6;

        private static string Run(string drawing, params string[] typed)
        {
            StringWriter output = new StringWriter();
            // The path comes from the assembly holding Initialization, so the host loads the same
            // build the tests reference; the final newline makes the last answer a whole line, and
            // echo stays on so typed answers appear in the transcript.
            Host.Run(typeof(Initialization).Assembly.Location, new StringReader(drawing),
                new StringReader(string.Join("\n", typed) + "\n"), output);
            return output.ToString();
        }

        /// <summary>The numbers of every printed entity of a kind, in order.</summary>
        private static double[][] Printed(string output, string kind) => output.Split('\n')
            .Where(l => l.StartsWith(kind + " "))
            .Select(l => l.Substring(kind.Length + 1).Split(' ', ',')
                .Select(s => double.Parse(s, CultureInfo.InvariantCulture)).ToArray())
            .ToArray();

        /// <summary>Distance from (x, y) to the line through (ax, ay) and (bx, by).</summary>
        private static double ToLine(double x, double y, double[] line) =>
            Math.Abs((line[2] - line[0]) * (y - line[1]) - (line[3] - line[1]) * (x - line[0])) /
            Math.Sqrt(Math.Pow(line[2] - line[0], 2) + Math.Pow(line[3] - line[1], 2));

        /// <summary>
        /// The arc (cx, cy, cz, r, start°, end°) touches both lines, its ends are its points of
        /// contact, and it passes through (px, py).
        /// </summary>
        private static void AssertTangentArc(double[] arc, double[] line1, double[] line2, double px, double py)
        {
            double r = arc[3];
            // Touching a line means the centre lies at distance r from it; ToLine measures to the
            // infinite line, so a contact past a segment's end still passes.
            Assert.Equal(r, ToLine(arc[0], arc[1], line1), Tol);
            Assert.Equal(r, ToLine(arc[0], arc[1], line2), Tol);
            double[] ends = { arc[4], arc[5] };
            // Angles are printed in degrees; each end, taken in radians, must fall on one line or
            // the other.
            foreach (double end in ends.Select(a => a * Math.PI / 180))
            {
                double x = arc[0] + r * Math.Cos(end), y = arc[1] + r * Math.Sin(end);
                Assert.True(ToLine(x, y, line1) < Tol || ToLine(x, y, line2) < Tol);
            }
            Assert.Equal(r, Math.Sqrt(Math.Pow(px - arc[0], 2) + Math.Pow(py - arc[1], 2)), Tol);
            // Counterclockwise sweep from start to end in [0, 360): start 270, end 0 gives (0 -
            // 270 + 360) % 360 = 90.
            double sweep = (ends[1] - ends[0] + 360) % 360;
            // Atan2 lies in -180..180 and the start angle in 0..360, so adding 720 keeps the sum
            // positive; a point at -45 with start 270 gives (-45 - 270 + 720) % 360 = 45, within a
            // sweep of 90.
            double at = (Math.Atan2(py - arc[1], px - arc[0]) * 180 / Math.PI - ends[0] + 720) % 360;
            Assert.True(at <= sweep + Tol, "the point lies on the arc");
        }

        [Fact]
        public void LoadMessageComesOnceAcrossSeveralIdles()
        {
            // Three Idle events are raised here (before FOO, before BAR and before end of input),
            // yet the message must be written only once.
            string output = Run("", "FOO", "BAR");

            const string message = "ArcExtension chargé. Entrez ARCTAN pour lancer la commande.";
            Assert.Single(output.Split('\n'), l => l == message);
            // The message must come before the first Commande: prompt, so it is written during the
            // first Idle.
            Assert.StartsWith(message, output.TrimStart());
            Assert.Contains("Commande inconnue \"FOO\".", output);
        }

        private const string CrossingLines = "LINE 0,0,0 10,0,0\nLINE 0,0,0 0,10,0\n";
        /// <summary>
        /// Segments as x1, y1, x2, y2, the form ToLine reads.
        /// </summary>
        private static readonly double[] XAxis = { 0, 0, 10, 0 };
        private static readonly double[] YAxis = { 0, 0, 0, 10 };

        [Fact]
        public void ArcTanDrawsTheArcTangentToTwoLinesThroughThePoint()
        {
            string output = Run(CrossingLines, "ARCTAN", "5,0", "0,5", "3,1");

            AssertTangentArc(Printed(output, "ARC").Single(), XAxis, YAxis, 3, 1);
            // Rays shown through the transient manager are counted by their transcript lines; each
            // one must be erased again.
            int shown = output.Split('\n').Count(l => l.StartsWith("Temporaire + RAY"));
            Assert.Equal(4, shown);
            Assert.Equal(shown, output.Split('\n').Count(l => l.StartsWith("Temporaire - RAY")));
        }

        [Fact]
        public void SuivantStepsToTheOtherArcThroughThePoint()
        {
            string output = Run(CrossingLines, "ARCTAN", "5,0", "0,5", "3,1", "ARCTAN", "5,0", "0,5", "S", "3,1");

            double[][] arcs = Printed(output, "ARC");
            Assert.Equal(2, arcs.Length);
            AssertTangentArc(arcs[1], XAxis, YAxis, 3, 1);
            // With precision 3 both radii are rounded first; circles touching both axes through
            // (3,1) have centres (c, c) with c = 4 ± √6, so radii near 1.55 and 6.45.
            Assert.NotEqual(arcs[0][3], arcs[1][3], 3);
        }

        [Fact]
        public void ParallelLinesXlineWithRayAndPolylineSegmentEachGiveATangentArc()
        {
            string drawing = "LINE 0,0,0 10,0,0\nLINE 0,6,0 10,6,0\nXLINE 0,30,0 1,1,0\nRAY 0,40,0 1,-1,0\n" +
                             "PLINE 40,0,0 50,0,0 50,10,0\n";
            string output = Run(drawing,
                "ARCTAN", "5,0", "5,6", "4,2",
                "ARCTAN", "1,31", "1,39", "10,38",
                "ARCTAN", "45,0", "50,5", "47,3");

            double[][] arcs = Printed(output, "ARC");
            Assert.Equal(3, arcs.Length);
            AssertTangentArc(arcs[0], new double[] { 0, 0, 10, 0 }, new double[] { 0, 6, 10, 6 }, 4, 2);
            Assert.Equal(3, arcs[0][1], Tol);
            // The xline and the ray are given as base point and base point plus direction.
            AssertTangentArc(arcs[1], new double[] { 0, 30, 1, 31 }, new double[] { 0, 40, 1, 39 }, 10, 38);
            AssertTangentArc(arcs[2], new double[] { 40, 0, 50, 0 }, new double[] { 50, 0, 50, 10 }, 47, 3);
        }

        [Fact]
        public void PointOnALineFixesTheContactOnceAnEarlierSampleSetTheAxis()
        {
            // Suivant samples the jig at the origin, inside the angle, which sets the bisector.
            string output = Run("LINE -10,-2,0 10,-2,0\nLINE -2,-10,0 -2,10,0\n", "ARCTAN", "5,-2", "-2,5", "S", "3,-2");

            double[] arc = Printed(output, "ARC").Single();
            AssertTangentArc(arc, new double[] { -10, -2, 10, -2 }, new double[] { -2, -10, -2, 10 }, 3, -2);
            // The first pick fixes the contact at (3,-2) on y = -2, and the centre lies on the
            // bisector y = x through the corner (-2,-2), so centre (3,3) and radius 3 - (-2) = 5.
            Assert.Equal(new[] { 3.0, 3, 5 }, arc.Take(2).Append(arc[3]).Select(v => Math.Round(v, 6)));
        }

        [Fact]
        public void RefusalsPrintTheirMessageAndDrawNothing()
        {
            string drawing = "LINE 0,0,0 10,0,0\nLINE 20,0,0 30,0,0\nLINE 0,20,3 10,20,3\nCIRCLE 50,50,0 2\n" +
                             "PLINE 40,0,0 50,0,1 60,0,0\n";
            // 5,0 and 25,0 pick two collinear lines; 55,-5 lies on the polyline's second segment,
            // whose bulge 1 (the vertex Z) makes it a half circle from (50,0) to (60,0); 5,20
            // picks the line at z 3; after the circle is refused at 50,50, the empty answer
            // cancels the new prompt.
            string output = Run(drawing,
                "ARCTAN", "5,0", "25,0",
                "ARCTAN", "55,-5",
                "ARCTAN", "5,20",
                "ARCTAN", "50,50", "");

            Assert.Empty(Printed(output, "ARC"));
            Assert.Contains("Les segments sont colinéaires", output);
            Assert.Contains("Le segment sélectionné n'est pas linéaire", output);
            Assert.Contains("La ligne n'est pas sur le plan XY du SCU", output);
            Assert.Contains(
                "50,50\nL'objet séléctionné n'est pas une droite, une demi droite, une ligne ou une polyligne.\n" +
                "Sélectionnez le premier segment: \n*Annuler*", output);
        }

        [Fact]
        public void TtptDrawsCirclesThroughThePointTouchingTheLineAndTheCircle()
        {
            // A cancel ends it; then a circle picked as the line and a line as the circle are refused.
            string output = Run("LINE -20,0,0 20,0,0\nCIRCLE 0,10,0 2\n",
                "TTpT", "1,4", "", "TTpT", "1,4", "0,12", "5,0", "5,0", "0,12");

            Assert.DoesNotContain("Exception", output);
            // The drawing's own circle was appended first and is printed first, so it is skipped.
            double[][] circles = Printed(output, "CIRCLE").Skip(1).ToArray();
            Assert.NotEmpty(circles);
            foreach (double[] c in circles)
            {
                double r = c[3];
                Assert.Equal(r, Math.Sqrt(Math.Pow(1 - c[0], 2) + Math.Pow(4 - c[1], 2)), Tol);
                Assert.Equal(r, ToLine(c[0], c[1], new double[] { -20, 0, 20, 0 }), Tol);
                double centres = Math.Sqrt(Math.Pow(c[0], 2) + Math.Pow(c[1] - 10, 2));
                // Touching the circle of radius 2 at (0,10) means a centre distance of r + 2 from
                // outside or |r - 2| from inside.
                Assert.True(Math.Abs(centres - (r + 2)) < Tol || Math.Abs(centres - Math.Abs(r - 2)) < Tol);
            }
        }
    }
}
