/*
 * Serves as the add-in's entry object. The constructor publishes the instance in Globals. Startup
 * builds the AddinController from Application, links its StateChanged event to ribbon invalidation
 * and starts it; Shutdown disposes it. The ribbon is created on request through
 * CreateRibbonExtensibilityObject, so the controller and the ribbon may each still be missing when
 * the other needs it.
 */
using System;

namespace EvlaRio.Outlook
{
    using Outlook = Microsoft.Office.Interop.Outlook;

    /// <summary>Einstieg wie bei VSTO: Outlook setzt Application und CustomTaskPanes, holt das Ribbon
    /// und meldet Start und Ende.</summary>
    public sealed class ThisAddIn
    {
        public Outlook.Application Application;
        public Microsoft.Office.Tools.CustomTaskPaneCollection CustomTaskPanes;
        private Ribbon _ribbon;

        public ThisAddIn()
        {
            // Makes the instance reachable through Globals as soon as Outlook creates it, before
            // Startup runs.
            Globals.ThisAddIn = this;
        }

        internal AddinController Controller { get; private set; }

        public void ThisAddIn_Startup(object sender, EventArgs e)
        {
            Controller = new AddinController(Application);
            // _ribbon can still be null if Office has not yet asked for the ribbon, hence the
            // null-conditional call.
            Controller.StateChanged += (s, a) => _ribbon?.Invalidate();
            Controller.Start();
        }

        public void ThisAddIn_Shutdown(object sender, EventArgs e)
        {
            // Null-conditional because Shutdown can arrive without Startup having created a
            // controller.
            Controller?.Dispose();
        }

        public Microsoft.Office.Core.IRibbonExtensibility CreateRibbonExtensibilityObject()
        {
            return _ribbon = new Ribbon(this);
        }
    }

    internal static class Globals
    {
        internal static ThisAddIn ThisAddIn { get; set; }
    }
}
