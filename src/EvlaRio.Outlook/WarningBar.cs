/*
 * Shows a coloured warning bar for a mail: a title, a detail text and a report button laid out in
 * a three-column table. Show fills texts and colours from a PhishingResult, clicks on title or
 * detail open a dialog listing every reason, and the button raises ReportClicked until Reported
 * disables it. In explorer mode, Measure compares the bar's screen X with the left edge of its
 * root window. Near that edge, it widens the left padding by NavigationInset and updates the
 * static UnderNavigation, raising PlacementChanged only when that flag flips. Measure runs on
 * every size change and, queued through BeginInvoke, when the bar becomes visible.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using EvlaRio.Core.Phishing;

namespace EvlaRio.Outlook
{
    /// <summary>
    /// Farbleiste für das Mailfenster: entweder Gefahr (Verdacht auf Phishing) oder ein
    /// externer Absender. Ein Klick auf Titel oder Text zeigt alle Gründe, die Schaltfläche
    /// meldet die Mail. Ein-/Ausblenden lassen sie Inspector und Explorer selbst.
    ///
    /// Im Explorer rückt der Inhalt der Leiste nach rechts, solange sie am linken
    /// Fensterrand unter der Navigationsspalte liegt.
    /// </summary>
    internal sealed class WarningBar : UserControl
    {
        private readonly Label _title;
        private readonly Label _detail;
        private readonly Button _report;
        /// <summary>
        /// AutoPopDelay is in milliseconds, so the detail tooltip stays up for 20 seconds.
        /// </summary>
        private readonly ToolTip _tip = new ToolTip { AutoPopDelay = 20000 };
        /// <summary>
        /// Empty until the first Show, so clicks on title or detail do nothing before that.
        /// </summary>
        private List<string> _reasons = new List<string>();
        /// <summary>
        /// Only bars created with true take part in the navigation measurement; Measure returns at
        /// once otherwise.
        /// </summary>
        private readonly bool _explorer;

        /// <summary>
        /// Ob die Leiste im Explorer gerade am linken Fensterrand unter der Navigationsspalte
        /// liegt. Statisch, damit neue Leisten gleich mit dem zuletzt gemessenen Abstand entstehen.
        /// </summary>
        public static bool UnderNavigation { get; private set; }

        /// <summary>
        /// Field order matches the Win32 RECT that GetWindowRect fills in screen coordinates.
        /// </summary>
        private struct Rect { public int Left, Top, Right, Bottom; }

        /// <summary>Handle des obersten Fensters einer Steuerung.</summary>
        [DllImport("user32.dll")]
        private static extern IntPtr GetAncestor(IntPtr hwnd, uint flags);

        [DllImport("user32.dll")]
        private static extern bool GetWindowRect(IntPtr hwnd, out Rect rect);

        public WarningBar(bool explorer)
        {
            _explorer = explorer;
            Font = new Font("Segoe UI", 9F);
            // Left padding starts at 12, or 12 + 64 = 76 in the explorer while UnderNavigation is
            // set, passed through Dpi.S, so a new bar needs no re-layout before its first Measure.
            Padding = new Padding(Dpi.S(12 + (explorer && UnderNavigation ? NavigationInset : 0)), Dpi.S(6), Dpi.S(8), Dpi.S(6));
            _title = new Label
            {
                AutoSize = true,
                Font = new Font("Segoe UI", 9.5F, FontStyle.Bold),
                Margin = new Padding(0, Dpi.S(3), Dpi.S(10), 0),
                Cursor = Cursors.Hand,
            };
            // Fills the middle column and cuts long text with an ellipsis instead of wrapping.
            _detail = new Label
            {
                AutoSize = false,
                AutoEllipsis = true,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                Cursor = Cursors.Hand,
            };
            _report = new Button
            {
                Text = "Als Phishing melden",
                AutoSize = true,
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.White,
                Margin = new Padding(Dpi.S(8), 0, 0, 0),
            };
            _report.FlatAppearance.BorderColor = Look.Line;
            _report.Click += (s, e) => ReportClicked?.Invoke(this, EventArgs.Empty);
            _title.Click += (s, e) => ShowReasons();
            _detail.Click += (s, e) => ShowReasons();
            // The title and the button size to their content; the detail column takes all the
            // remaining width.
            var row = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 3,
                RowCount = 1,
                BackColor = Color.Transparent,
                Margin = Padding.Empty,
            };
            row.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            row.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            _title.Anchor = AnchorStyles.Left;
            _report.Anchor = AnchorStyles.Right;
            row.Controls.Add(_title, 0, 0);
            row.Controls.Add(_detail, 1, 0);
            row.Controls.Add(_report, 2, 0);
            Controls.Add(row);
        }

        public event EventHandler ReportClicked;

        /// <summary>
        /// Nach jedem Wechsel, ob die Leiste unter der Navigationsspalte liegt.
        /// </summary>
        public event EventHandler PlacementChanged;

        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            // Queued rather than run at once, so the measurement happens after the current
            // visibility change has been handled.
            if (Visible && IsHandleCreated) BeginInvoke((Action)Measure);
        }

        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            if (Visible && IsHandleCreated) Measure();
        }

        private void Measure()
        {
            if (!_explorer || IsDisposed || !IsHandleCreated) return;
            var owner = GetAncestor(Handle, 2);   // GA_ROOT
            if (owner == IntPtr.Zero || !GetWindowRect(owner, out Rect win)) return;
            // Example: a bar 20 pixels right of the window's left edge counts as under the
            // navigation column while 20 is less than Dpi.S(32).
            bool under = PointToScreen(Point.Empty).X - win.Left < Dpi.S(32);
            int left = Dpi.S(12 + (under ? NavigationInset : 0));
            // Padding is reassigned only when it differs, so repeated size changes cause no extra
            // layout.
            if (Padding.Left != left)
                Padding = new Padding(left, Padding.Top, Padding.Right, Padding.Bottom);
            // The static flag and the event change only on a real flip, not on every measurement.
            if (under == UnderNavigation) return;
            UnderNavigation = under;
            PlacementChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Zusätzlicher linker Abstand, solange die Leiste unter der Navigationsspalte liegt.
        /// </summary>
        public const int NavigationInset = 64;

        public static int BarHeight => Dpi.S(40);

        public void Show(PhishingResult result)
        {
            _reasons = result.Reasons;
            // Only the Suspicious level gets the danger style; any other level is shown as an
            // external sender.
            bool danger = result.Level == PhishingLevel.Suspicious;
            BackColor = danger ? Look.DangerSoft : ExternalSoft;
            ForeColor = danger ? Look.Danger : ExternalInk;
            _title.Text = danger ? "⚠ Vorsicht, möglicherweise Phishing:" : "Externer Absender:";
            // Danger example: three reasons show the first reason followed by " (+2 weitere,
            // klicken)". For an external sender, the first reason, if any, follows the fixed text.
            _detail.Text = danger
                ? (result.Reasons.Count > 0 ? result.Reasons[0] : "")
                    + (result.Reasons.Count > 1 ? " (+" + (result.Reasons.Count - 1) + " weitere, klicken)" : "")
                : "Die Mail kommt nicht aus Ihrer Firma. Öffnen Sie Links und Anhänge nur, wenn Sie den Absender kennen."
                    + (result.Reasons.Count > 0 ? " " + result.Reasons[0] : "");
            _tip.SetToolTip(_detail, string.Join(Environment.NewLine, result.Reasons));
            // Each new result re-enables the button after an earlier Reported.
            _report.Enabled = true;
        }

        /// <summary>Schaltfläche „Als Phishing melden“ – nach geglückter Meldung gesperrt.</summary>
        public void Reported()
        {
            _report.Enabled = false;
        }

        private void ShowReasons()
        {
            // Without reasons no dialog opens.
            if (_reasons.Count == 0) return;
            Ui.Info("Darauf hat EvlaRio geprüft:" + Environment.NewLine + Environment.NewLine +
                    "• " + string.Join(Environment.NewLine + "• ", _reasons));
        }

        /// <summary>
        /// Also disposes the two fonts created in the constructor and the tooltip.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _tip.Dispose();
                _title.Font.Dispose();
                Font.Dispose();
            }
            base.Dispose(disposing);
        }

        private static readonly Color ExternalSoft = Color.FromArgb(255, 244, 206);  // Gelb
        private static readonly Color ExternalInk = Color.FromArgb(110, 80, 0);      // dunkles Senfgelb
    }
}
