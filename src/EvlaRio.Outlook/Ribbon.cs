/*
 * Supplies Outlook's ribbon extensions as a COM object. Office calls GetCustomUI for each ribbon
 * ID and gets the matching element from the embedded Ribbon.xml, then calls OnLoad and the named
 * callbacks. Every callback goes through the add-in's current AddinController. Before startup that
 * controller is null, so actions do nothing and the getters fall back to default answers.
 * Invalidate makes Office query the callbacks again after the controller reports a change.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml.Linq;
using EvlaRio.Core.Api;

namespace EvlaRio.Outlook
{
    using Office = Microsoft.Office.Core;
    using Outlook = Microsoft.Office.Interop.Outlook;

    /// <summary>Registerkarte „EvlaRio“, die Gruppe im Mailfenster und das Anhänge-Menü; die Steuerelemente
    /// stehen je Ribbon-ID in Ribbon.xml, die Rückrufe hier.</summary>
    [ComVisible(true)]
    public sealed class Ribbon : Office.IRibbonExtensibility
    {
        private readonly ThisAddIn _addin;
        private Office.IRibbonUI _ui;

        internal Ribbon(ThisAddIn addin)
        {
            _addin = addin;
        }

        private AddinController Controller => _addin.Controller;

        public string GetCustomUI(string ribbonID)
        {
            // The resource name must match the embedded Ribbon.xml exactly; otherwise the stream
            // is null and loading fails.
            using (var stream = typeof(Ribbon).Assembly.GetManifestResourceStream("EvlaRio.Outlook.Ribbon.xml"))
            {
                // Takes the first child of the root whose ribbonID attribute equals the requested
                // ID; with no match, null is returned and this ribbon gets no markup from the
                // add-in.
                var ui = XDocument.Load(stream).Root.Elements().FirstOrDefault(e => (string)e.Attribute("ribbonID") == ribbonID);
                if (ui == null) return null;
                // The lookup attribute is removed, so only the customUI markup itself goes back to
                // Office.
                ui.Attribute("ribbonID").Remove();
                return ui.ToString();
            }
        }

        /// <summary>
        /// Office passes the ribbon object here; until then _ui is null and Invalidate does
        /// nothing.
        /// </summary>
        public void OnLoad(Office.IRibbonUI ui) => _ui = ui;

        internal void Invalidate() => _ui?.Invalidate();

        public void OnAction(Office.IRibbonControl control)
        {
            var c = Controller;
            // The controller only exists after ThisAddIn_Startup, so clicks that arrive earlier
            // are ignored.
            if (c == null) return;
            // Control IDs not listed here fall through and do nothing.
            switch (control.Id)
            {
                case "Register": c.ShowRegister(null); break;
                case "Vacation": c.ShowVacation(); break;
                case "Calendars": c.ShowCalendars(); break;
                case "Shared": c.ShowShared(); break;
                case "Cloud": c.ShowCloud(); break;
                case "Archive": c.ShowArchive(); break;
                case "Portal": c.OpenPortal(); break;
                case "Settings": c.ShowSettings(); break;
                // The context is an attachment selection only for the attachment menu; anywhere
                // else the as-cast gives the controller null.
                case "SaveToCloud": c.SaveToCloud(control.Context as Outlook.AttachmentSelection); break;
                // Mail gives null when the control is not in an inspector or the open item is not
                // a mail.
                case "SendLater": c.SendLaterFor(Mail(control)); break;
                case "InsertLinks": c.InsertCloudLinks(Mail(control)); break;
            }
        }

        // Wiedervorlage: das Tag der Schaltfläche ist die Wahl („morgen“, „3tage“, „woche“, „2wochen“, „datum“).
        public void OnFollowup(Office.IRibbonControl control) => Controller?.AddFollowup(control.Tag);

        /// <summary>
        /// Returns true while there is no controller or the user is not registered, so controls
        /// bound to this getter show only until registration succeeds.
        /// </summary>
        public bool GetVisible(Office.IRibbonControl control) => !(Controller?.IsRegistered ?? false);

        public string GetScreentip(Office.IRibbonControl control) =>
            "Abwesenheitsnotiz: " + VacationText.Summary(Controller?.Vacation, DateTime.Today);

        private static Outlook.MailItem Mail(Office.IRibbonControl control) =>
            (control.Context as Outlook.Inspector)?.CurrentItem as Outlook.MailItem;
    }
}
