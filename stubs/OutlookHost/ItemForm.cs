// Stand-in for Outlook's appointment and contact windows: the item's fields in a grid, kept with „Speichern & schließen“.
using System.Windows.Forms;
using Microsoft.Office.Interop.Outlook;
using OutlookStandIn;

namespace OutlookHost
{
    internal sealed class ItemForm : Form
    {
        public ItemForm(OutlookInspector inspector)
        {
            var item = (OutlookItem)inspector.CurrentItem;
            Text = (item.Subject.Length == 0 ? "Unbenannt" : item.Subject) + (item is AppointmentItem ? " - Termin" : " - Kontakt");
            Width = 560;
            Height = 640;
            // All public properties of the item appear in one property grid instead of Outlook's
            // appointment and contact forms.
            var grid = new PropertyGrid { Dock = DockStyle.Fill, SelectedObject = item, ToolbarVisible = false };
            var bar = new ToolStrip { GripStyle = ToolStripGripStyle.Hidden };
            bar.Items.Add("Speichern && schließen", null, delegate { Program.Guard(this, () => { inspector.Close(OlInspectorClose.olSave); Close(); }); });
            if (item is OutlookAppointment appointment)
            {
                // Outlook's „Serientyp“: the pattern of the series, which it makes a weekly series first.
                bar.Items.Add("Serie …", null, delegate
                {
                    using (var series = new Form { Text = "Serie", Width = 420, Height = 480 })
                    {
                        series.Controls.Add(new PropertyGrid { Dock = DockStyle.Fill, SelectedObject = appointment.GetRecurrencePattern(), ToolbarVisible = false });
                        series.ShowDialog(this);
                    }
                    grid.Refresh();
                });
            }
            Controls.Add(grid);
            Controls.Add(bar);
            FormClosed += delegate { inspector.Close(OlInspectorClose.olDiscard); };
        }
    }
}
