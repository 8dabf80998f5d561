// Stand-in for AutoCAD itself: a console that opens one drawing file, loads a plug-in DLL as
// NETLOAD does, and plays the command line from standard input. At the end of input it prints the
// drawing in the file's own format, which the README gives.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Autodesk.AutoCAD
{
    public static class Host
    {
        public static void Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("Usage: AutoCAD <plug-in.dll> <drawing.txt> < session.txt");
                Environment.Exit(2);
            }
            using (StreamReader drawing = File.OpenText(args[1]))
            {
                Run(args[0], drawing, Console.In, Console.Out, Console.IsInputRedirected);
            }
        }

        public static void Run(string pluginPath, TextReader drawing, TextReader input, TextWriter output, bool echo = true)
        {
            Database database = new Database();
            for (string line; (line = drawing.ReadLine()) != null;)
            {
                if (line.Trim().Length > 0) database.ModelSpace.AppendEntity(Parse(line.Split(' ', StringSplitOptions.RemoveEmptyEntries)));
            }
            Editor editor = new Editor(database, input, output, echo);
            Application.DocumentManager.MdiActiveDocument = new Document(database, editor);

            Assembly plugin = Assembly.LoadFrom(pluginPath);
            IExtensionApplication[] applications = plugin.GetTypes()
                .Where(t => typeof(IExtensionApplication).IsAssignableFrom(t) && !t.IsAbstract)
                .Select(t => (IExtensionApplication) Activator.CreateInstance(t)).ToArray();
            Dictionary<string, MethodInfo> commands = plugin.GetTypes().SelectMany(t => t.GetMethods())
                .Where(m => m.GetCustomAttribute<CommandMethodAttribute>() != null)
                .ToDictionary(m => m.GetCustomAttribute<CommandMethodAttribute>().GlobalName, StringComparer.OrdinalIgnoreCase);
            foreach (IExtensionApplication application in applications) application.Initialize();

            while (true)
            {
                Application.RaiseIdle();
                editor.WriteMessage("\nCommande: ");
                string name = editor.ReadAnswer();
                if (name == null) break;
                if (!commands.TryGetValue(name, out MethodInfo command))
                {
                    editor.WriteMessage($"Commande inconnue \"{name}\".\n");
                    continue;
                }
                try
                {
                    // An instance command gets a new instance of its class on every run, unlike
                    // AutoCAD, which keeps one instance per document, so instance fields here
                    // never survive from one run to the next.
                    command.Invoke(command.IsStatic ? null : Activator.CreateInstance(command.DeclaringType), null);
                }
                catch (TargetInvocationException e)
                {
                    editor.WriteMessage($"\n{e.InnerException.GetType()}: {e.InnerException.Message}\n");
                }
            }

            foreach (IExtensionApplication application in applications) application.Terminate();
            foreach (Entity entity in database.ModelSpace.Entities) editor.WriteMessage($"\n{entity}\n");
        }

        private static Entity Parse(string[] fields)
        {
            Point3d P(int i) => Editor.TryParsePoint(fields[i], out Point3d p) ? p : throw new FormatException(string.Join(" ", fields));
            Vector3d V(int i) => Point3d.Origin.GetVectorTo(P(i));
            double D(int i) => double.Parse(fields[i], CultureInfo.InvariantCulture);
            switch (fields[0].ToUpperInvariant())
            {
                case "LINE": return new Line { StartPoint = P(1), EndPoint = P(2) };
                case "XLINE": return new Xline { BasePoint = P(1), UnitDir = V(2).GetNormal() };
                case "RAY": return new Ray { BasePoint = P(1), UnitDir = V(2).GetNormal() };
                case "CIRCLE": return new Circle(P(1), new Vector3d(0, 0, 1), D(2));
                case "ARC": return new Arc { Center = P(1), Radius = D(2), StartAngle = D(3) * Math.PI / 180, EndAngle = D(4) * Math.PI / 180 };
                case "PLINE":
                    Polyline polyline = new Polyline();
                    for (int i = 1; i < fields.Length; i++)
                    {
                        Point3d vertex = P(i);
                        polyline.Vertices.Add(new Point2d(vertex.X, vertex.Y));
                        polyline.Bulges.Add(vertex.Z);
                    }
                    return polyline;
                default: throw new FormatException(string.Join(" ", fields));
            }
        }
    }
}
