/*
 * Subscribes to the application's Idle event on load and, at the first idle moment with an active
 * document, writes a load message to the command line.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using System;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace ArcExtension
{
    public class Initialization : IExtensionApplication
    {
        public void Initialize()
        {
            Application.Idle += OnIdle;
        }

        private void OnIdle(object sender, EventArgs e)
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;

            if (doc != null)
            {
                // Unsubscribing before writing shows the message once; while no document is
                // active, the handler stays attached and retries on each idle.
                Application.Idle -= OnIdle;
                doc.Editor.WriteMessage(
                    "\nArcExtension chargé. Entrez ARCTAN pour lancer la commande.\n");
            }
        }

        public void Terminate()
        {

        }
    }
}
