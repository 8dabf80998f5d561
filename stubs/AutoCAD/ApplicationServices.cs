// Stand-in for AutoCAD's application services (Autodesk.AutoCAD.ApplicationServices): the one
// drawing the console opens, and the Idle event it raises at each command prompt.
using System;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;

namespace Autodesk.AutoCAD.ApplicationServices
{
    public class Document
    {
        internal Document(Database database, Editor editor)
        {
            Database = database;
            Editor = editor;
        }

        public Database Database { get; }
        public Editor Editor { get; }
        public TransactionManager TransactionManager => Database.TransactionManager;
    }

    public class DocumentCollection
    {
        public Document MdiActiveDocument { get; internal set; }
    }

    public static class Application
    {
        public static DocumentCollection DocumentManager => Core.Application.DocumentManager;
    }
}

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    public static class Application
    {
        public static DocumentCollection DocumentManager { get; } = new DocumentCollection();

        public static event EventHandler Idle;

        /// <summary>
        /// Idle fires only when the console calls this, with a null sender; AutoCAD raises it by
        /// itself each time it goes idle.
        /// </summary>
        internal static void RaiseIdle() => Idle?.Invoke(null, EventArgs.Empty);
    }
}
