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
        private const double Tol = 1e-6;

        private static string Run(string drawing, params string[] typed)
        {
            StringWriter output = new StringWriter();
            Host.Run(typeof(Initialization).Assembly.Location, new StringReader(drawing),
                new StringReader(string.Join("\n", typed) + "\n"), output);
            return output.ToString();
        }

        [Fact]
        public void LoadMessageComesOnceAcrossSeveralIdles()
        {
            string output = Run("", "FOO", "BAR");

            const string message = "ArcExtension chargé. Entrez ARCTAN pour lancer la commande.";
            Assert.Single(output.Split('\n'), l => l == message);
            Assert.StartsWith(message, output.TrimStart());
            Assert.Contains("Commande inconnue \"FOO\".", output);
        }
    }
}
