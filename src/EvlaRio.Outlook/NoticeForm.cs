/*
 * A borderless, topmost window without a taskbar entry that shows a title and text at the lower
 * right of the primary screen's working area without taking focus. A timer started in Load closes
 * it after 15 seconds, the cross closes it earlier, and the timer is disposed when the window
 * closes. Notify creates and shows the window and disposes it once it is closed. If building or
 * showing it throws, Notify falls back to Ui.Info with both texts.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace EvlaRio.Outlook
{
    /// <summary>Hinweis unten rechts. Nach kurzer Zeit verschwindet er von selbst, klicken auf das Kreuz
    /// schließt ihn gleich.</summary>
    internal sealed class NoticeForm : Form
    {
        private const int TextWidth = 300;
        /// <summary>
        /// 15000 ms means the notice closes itself 15 seconds after loading.
        /// </summary>
        private readonly Timer _close = new Timer { Interval = 15000 };

        private NoticeForm(string title, string text)
        {
            Dpi.Setup(this);
            Font = new Font("Segoe UI", 9f);
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            TopMost = true;
            StartPosition = FormStartPosition.Manual;
            BackColor = Color.White;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            // The one-pixel padding keeps the white row panel off the form's edges, so the frame
            // drawn in Paint stays visible.
            Padding = new Padding(1);               // dünner Rahmen

            var row = new TableLayoutPanel
            {
                AutoSize = true,
                ColumnCount = 3,
                BackColor = Color.White,
                Padding = new Padding(14, 12, 10, 14),
                Margin = Padding.Empty
            };
            // Three auto-sized columns hold the icon, the two texts and the close cross.
            row.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

            row.Controls.Add(new PictureBox
            {
                Image = Icons.Mail(32), SizeMode = PictureBoxSizeMode.Zoom,
                Size = new Size(28, 28), Margin = new Padding(0, 2, 12, 0)
            }, 0, 0);

            var texts = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.TopDown,
                AutoSize = true,
                WrapContents = false,
                Margin = Padding.Empty
            };
            texts.Controls.Add(new Label
            {
                Text = title, AutoSize = true, MaximumSize = new Size(TextWidth, 0),
                Font = Look.StrongFont(), ForeColor = Look.Ink, Margin = Padding.Empty
            });
            texts.Controls.Add(Look.Note(text, TextWidth, Look.Muted, new Padding(0, 4, 0, 0)));
            row.Controls.Add(texts, 1, 0);

            var close = new Label
            {
                Text = "✕", AutoSize = true, ForeColor = Look.Muted, Cursor = Cursors.Hand,
                Margin = new Padding(8, 0, 0, 0)
            };
            close.Click += (s, e) => Close();
            row.Controls.Add(close, 2, 0);

            Controls.Add(row);

            Paint += (s, e) =>
            {
                // Rahmen drumherum, links ein schmaler Streifen in der Markenfarbe als Akzent.
                using (var pen = new Pen(Look.Line))
                    e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
                // The brand stripe is Dpi.S(4) wide and runs the full height, painted over the
                // left edge of the frame.
                using (var brush = new SolidBrush(Look.Brand))
                    e.Graphics.FillRectangle(brush, 0, 0, Dpi.S(4), Height);
            };

            _close.Tick += (s, e) => Close();
            // Location depends on Width and Height, so it is computed in Load, after the
            // constructor has built the auto-sized layout, and not in the constructor itself.
            Load += (s, e) =>
            {
                Rectangle area = Screen.PrimaryScreen.WorkingArea;
                Location = new Point(area.Right - Width - Dpi.S(16), area.Bottom - Height - Dpi.S(16));
                _close.Start();
            };
            // Closing by the cross or by the timer both end here, so the timer is always released.
            FormClosed += (s, e) => _close.Dispose();
        }

        /// <summary>
        /// Showing without activation leaves the keyboard focus with the window the user is working
        /// in.
        /// </summary>
        protected override bool ShowWithoutActivation { get { return true; } }

        /// <summary>Blendet den Hinweis unten rechts ein; klingt von allein wieder ab. Stellt er, falls er
        /// nicht klappt, wenigstens ein normales Hinweisfenster hin.</summary>
        public static void Notify(string title, string text)
        {
            try
            {
                var form = new NoticeForm(title, text);
                // Show is modeless and does not dispose the form on its own, so it is disposed
                // when it closes.
                form.FormClosed += (s, e) => form.Dispose();
                form.Show();
            }
            catch (Exception)
            {
                Ui.Info(title + "\n\n" + text);
            }
        }
    }
}
