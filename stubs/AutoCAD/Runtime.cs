// Stand-in for AutoCAD's runtime (Autodesk.AutoCAD.Runtime): the plug-in's entry point, its
// command attribute and the run-time classes of objects.
using System;
using System.Collections.Generic;

namespace Autodesk.AutoCAD.Runtime
{
    /// <summary>Implemented by a plug-in; the host creates it when it loads the plug-in and calls it.</summary>
    public interface IExtensionApplication
    {
        void Initialize();
        void Terminate();
    }

    public enum CommandFlags
    {
        Modal
    }

    /// <summary>Makes a method the command of that name; the host creates its class for an instance method.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class CommandMethodAttribute : Attribute
    {
        public CommandMethodAttribute(string globalName) : this(globalName, CommandFlags.Modal)
        {
        }

        // Every command runs modally here.
        public CommandMethodAttribute(string globalName, CommandFlags flags)
        {
            GlobalName = globalName;
        }

        internal string GlobalName { get; }
    }

    public class RXClass
    {
    }

    public class RXObject
    {
        private static readonly Dictionary<Type, RXClass> classes = new Dictionary<Type, RXClass>();

        /// <summary>The same type always gives the same class.</summary>
        public static RXClass GetClass(Type type)
        {
            if (!classes.TryGetValue(type, out RXClass rxClass)) classes[type] = rxClass = new RXClass();
            return rxClass;
        }
    }
}
