// Stand-in for AutoCAD's transient graphics (Autodesk.AutoCAD.GraphicsInterface): with no screen,
// a transient shows as a line of the command line when it is drawn and when it is erased.
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Autodesk.AutoCAD.GraphicsInterface
{
    public class Drawable : IDisposable
    {
        // Nothing is held outside the managed heap.
        public void Dispose()
        {
        }
    }

    public enum TransientDrawingMode
    {
        Highlight
    }

    public class TransientManager
    {
        private readonly List<Drawable> shown = new List<Drawable>();

        public static TransientManager CurrentTransientManager { get; } = new TransientManager();

        public bool AddTransient(Drawable drawable, TransientDrawingMode mode, int subDrawingMode,
            IntegerCollection viewportNumbers)
        {
            shown.Add(drawable);
            Application.DocumentManager.MdiActiveDocument.Editor.WriteMessage($"\nTemporaire + {drawable}\n");
            return true;
        }

        public bool EraseTransient(Drawable drawable, IntegerCollection viewportNumbers)
        {
            if (!shown.Remove(drawable)) return false;
            Application.DocumentManager.MdiActiveDocument.Editor.WriteMessage($"\nTemporaire - {drawable}\n");
            return true;
        }
    }
}
