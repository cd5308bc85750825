/*
 * Shows a borderless, topmost toast after a deferred send that appears without taking focus and
 * counts down to two seconds before the send is due. Show reports the expiry at once if that point
 * has already passed; otherwise it opens the form and disposes it on close. A 250 ms timer updates
 * the remaining seconds and closes the form when they run out. The undo button sets _undone before
 * closing, and any close without it runs the expired callback. Place anchors the toast to the
 * lower right of the screen that holds the foreground window, again whenever the size changes.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using EvlaRio.Core.Api;

namespace EvlaRio.Outlook
{
    /// <summary>
    /// The small, unfocused toast shown after a deferred send. Clicking "Rückgängig" runs the undo
    /// action; once the countdown runs out the toast closes and reports the expiry.
    /// </summary>
    internal sealed class UndoSendForm : Form
    {
        private const int TextWidth = 280;
        /// <summary>
        /// The countdown ends this many seconds before Due; for a send due in 30 seconds, the toast
        /// offers undo for 28.
        /// </summary>
        private const int MarginSeconds = 2;

        /// <summary>
        /// Four ticks a second keep the whole-second label close to the real remaining time.
        /// </summary>
        private readonly Timer _tick = new Timer { Interval = 250 };
        private readonly Label _count = new Label
        {
            AutoSize = true,
            ForeColor = Look.Muted,
            Margin = new Padding(0, 4, 0, 0),
        };
        private readonly DateTime _until;
        private bool _undone;

        private UndoSendForm(SendGuard.Pending pending, Action undo, Action expired)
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
            Padding = new Padding(1);

            // The deadline shared by Countdown and the check in Show.
            _until = pending.Due.AddSeconds(-MarginSeconds);

            var panel = new TableLayoutPanel
            {
                AutoSize = true,
                ColumnCount = 3,
                BackColor = Color.White,
                Padding = new Padding(14, 12, 12, 12),
                Margin = Padding.Empty,
            };
            for (var column = 0; column < 3; column++)
                panel.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

            panel.Controls.Add(new PictureBox
            {
                Image = Icons.Mail(32),
                SizeMode = PictureBoxSizeMode.Zoom,
                Size = new Size(28, 28),
                Margin = new Padding(0, 2, 12, 0),
            }, 0, 0);

            var texts = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.TopDown,
                AutoSize = true,
                WrapContents = false,
                Margin = Padding.Empty,
            };
            texts.Controls.Add(new Label
            {
                Text = "Mail wird gesendet",
                AutoSize = true,
                Font = Look.StrongFont(),
                ForeColor = Look.Ink,
                Margin = Padding.Empty,
            });
            texts.Controls.Add(Look.Note(
                string.IsNullOrEmpty(pending.Subject) ? "(ohne Betreff)" : pending.Subject,
                TextWidth, Look.Muted, new Padding(0, 4, 0, 0)));
            texts.Controls.Add(_count);
            panel.Controls.Add(texts, 1, 0);

            var button = Look.Primary("Rückgängig");
            button.Margin = new Padding(12, 4, 0, 0);
            // _undone is set before Close so the FormClosed handler skips the expiry; the undo
            // action runs after the toast is gone.
            button.Click += (s, e) =>
            {
                _undone = true;
                Close();
                undo();
            };
            panel.Controls.Add(button, 2, 0);

            Controls.Add(panel);

            // A thin border and an accent stripe on the left edge.
            Paint += (s, e) =>
            {
                // Drawn at Width - 1 and Height - 1 so the right and bottom edges stay inside the
                // form; the form's 1-pixel padding keeps the panel off this line.
                using (var pen = new Pen(Look.Line))
                    e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);

                using (var brush = new SolidBrush(Look.Brand))
                    e.Graphics.FillRectangle(brush, 0, 0, Dpi.S(4), Height);
            };

            _tick.Tick += (s, e) => Countdown();
            // Placing the form and running the first countdown before the timer starts means the
            // toast never appears without its remaining-time text.
            Load += (s, e) =>
            {
                Place();
                Countdown();
                _tick.Start();
            };

            // Re-anchor once the real size is known, or right edge lands off-screen.
            Shown += (s, e) => Place();
            SizeChanged += (s, e) => Place();

            // Disposing the timer stops further ticks after close.
            FormClosed += (s, e) =>
            {
                _tick.Dispose();
                if (!_undone)
                    expired();
            };
        }

        /// <summary>
        /// Example at 100 % scaling: a 1920×1040 working area at the origin and a 400×100 toast
        /// give the location 1504,924; Math.Max keeps the toast from going past the top or left
        /// edge.
        /// </summary>
        private void Place()
        {
            var owner = OutlookWindow.Owner();
            var area = (owner != null ? Screen.FromHandle(owner.Handle) : Screen.PrimaryScreen).WorkingArea;
            var gap = Dpi.S(16);

            Location = new Point(
                Math.Max(area.Left, area.Right - Width - gap),
                Math.Max(area.Top, area.Bottom - Height - gap));
        }

        private void Countdown()
        {
            // Math.Ceiling rounds up, so 2.1 seconds left shows 3, and the toast closes only once
            // _until has passed.
            var remaining = (int)Math.Ceiling((_until - DateTime.Now).TotalSeconds);

            if (remaining <= 0)
            {
                Close();
                return;
            }

            _count.Text = "Noch " + remaining + (remaining == 1 ? " Sekunde" : " Sekunden") + " zurückholbar";
        }

        /// <summary>
        /// Lets the toast appear without taking keyboard focus from the window the user is working
        /// in.
        /// </summary>
        protected override bool ShowWithoutActivation => true;

        public static void Show(SendGuard.Pending pending, Action undo, Action expired)
        {
            // When the countdown would already be over, the expiry is reported right away
            // instead of showing the toast.
            if (pending.Due.AddSeconds(-MarginSeconds) <= DateTime.Now)
            {
                expired();
                return;
            }

            var form = new UndoSendForm(pending, undo, expired);
            // Disposes the form on close, since nothing else keeps a reference to it.
            form.FormClosed += (s, e) => form.Dispose();
            form.Show();
        }
    }
}
