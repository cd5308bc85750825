/*
 * Gives every window the same look. It provides a colour palette, fonts, and builders for headers,
 * bodies, cards, footers, buttons and labelled fields. Dialog or Setup prepares the form first:
 * dpi scaling, title, font, colours and the taskbar icon. Compose then stacks the header, body and
 * footer in a one-column table that the form sizes itself around. Body and Field stack their rows
 * top-down through Stack, which is a Row turned vertical. Card gives a fixed outer width.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace EvlaRio.Outlook
{
    /// <summary>Der eine Stil aller Fenster: Kopfzeile mit Symbol, Karten, Fußzeile mit Knöpfen.</summary>
    internal static class Look
    {
        public static readonly Color Ink = Color.FromArgb(32, 33, 36);
        public static readonly Color Muted = Color.FromArgb(95, 99, 104);
        public static readonly Color Line = Color.FromArgb(218, 220, 224);
        public static readonly Color Page = Color.FromArgb(245, 246, 248);
        public static readonly Color Brand = Color.FromArgb(0, 94, 184);
        public static readonly Color BrandSoft = Color.FromArgb(229, 240, 251);
        public static readonly Color Danger = Color.FromArgb(197, 34, 31);
        public static readonly Color DangerSoft = Color.FromArgb(252, 232, 230);
        public static readonly Color Success = Color.FromArgb(24, 128, 56);
        public static readonly Color SuccessSoft = Color.FromArgb(230, 244, 234);
        public static readonly Color Neutral = Color.FromArgb(234, 236, 239);

        /// <summary>
        /// Frees the native icon handle that Bitmap.GetHicon creates, because Icon.FromHandle does
        /// not take ownership of it.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool DestroyIcon(IntPtr icon);

        /// <summary>
        /// Each call creates a new Font, so controls that share a font must share the returned
        /// instance.
        /// </summary>
        public static Font StrongFont() => new Font("Segoe UI", 9f, FontStyle.Bold);

        public static Font CardTitleFont() => new Font("Segoe UI", 10.5f, FontStyle.Bold);

        /// <summary>Fester Dialog; der Inhalt kommt mit <see cref="Compose"/>.</summary>
        public static void Dialog(Form form, string title, Image icon)
        {
            // The common setup runs first, then the fixed-dialog settings override the border and
            // buttons.
            Window(form, title, icon);
            form.FormBorderStyle = FormBorderStyle.FixedDialog;
            form.MaximizeBox = false;
            form.MinimizeBox = false;
            form.ShowInTaskbar = false;
            form.StartPosition = FormStartPosition.CenterParent;
        }

        /// <summary>Großes Fenster; Kopf- und Fußzeile dockt der Aufrufer selbst an.</summary>
        public static void Setup(Form form, string title, Image icon)
        {
            Window(form, title, icon);
            form.FormBorderStyle = FormBorderStyle.Sizable;
            form.StartPosition = FormStartPosition.CenterScreen;
        }

        private static void Window(Form form, string title, Image icon)
        {
            Dpi.Setup(form);
            form.Text = title;
            form.Font = new Font("Segoe UI", 9f);
            form.BackColor = Page;
            form.ForeColor = Ink;
            // The cast requires a Bitmap; the images from Icons meet this because Mark returns a
            // Bitmap.
            var handle = ((Bitmap)icon).GetHicon();
            form.Icon = Icon.FromHandle(handle);
            // The handle is freed only when the form is disposed, because form.Icon keeps using it
            // until then.
            form.Disposed += (s, e) => DestroyIcon(handle);
        }

        /// <summary>Kopfzeile, Inhalt und Fußzeile untereinander; das Fenster passt sich ihnen an.</summary>
        public static void Compose(Form form, Control header, Control body, Control footer)
        {
            // One column that grows and shrinks with its content; the three parts end up in rows
            // in the order header, body, footer.
            var page = new TableLayoutPanel
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 1,
                Margin = Padding.Empty,
            };
            foreach (var part in new[] { header, body, footer })
            {
                // Fill makes the header and footer as wide as the widest part, so their white
                // bands span the whole window.
                part.Dock = DockStyle.Fill;
                page.Controls.Add(part);
            }
            form.Controls.Add(page);
            // With GrowAndShrink the window follows the table's size in both directions instead of
            // keeping a size of its own.
            form.AutoSize = true;
            form.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        }

        public static Control Body(params Control[] rows)
        {
            var body = Stack(rows);
            // Padding of 16 left and right matches the header, footer and card insets, so content
            // edges line up.
            body.Padding = new Padding(16, 14, 16, 8);
            body.BackColor = Page;
            return body;
        }

        /// <summary>Weißes Band mit Symbol, Titel, Einleitung und darunter den Zusätzen (Knöpfe, Marken).</summary>
        public static TableLayoutPanel Header(string title, string intro, Image icon, int width, params Control[] buttons)
        {
            var header = new TableLayoutPanel
            {
                AutoSize = true,
                ColumnCount = 2,
                BackColor = Color.White,
                Padding = new Padding(16, 14, 16, 14),
                Margin = Padding.Empty,
            };
            // Two auto-sized columns: the icon goes in column 0 and the text stack in column 1.
            header.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            header.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            header.Controls.Add(new PictureBox
            {
                Image = icon,
                Size = icon.Size,
                SizeMode = PictureBoxSizeMode.Zoom,
                Margin = new Padding(0, 2, 12, 0),
            }, 0, 0);

            // The text width is what is left of width after the icon and its 12-point right
            // margin: width 480 with a 40-pixel icon leaves 428.
            int textWidth = width - icon.Width - 12;
            var texts = new Control[]
            {
                Note(title, textWidth, Ink, Padding.Empty),
                intro == null ? null : Note(intro, textWidth, Muted, new Padding(0, 4, 0, 0)),
                buttons.Length == 0 ? null : Row(buttons),
            };
            // texts[0] is always the title, so it always gets the larger bold font.
            texts[0].Font = new Font("Segoe UI", 12f, FontStyle.Bold);
            // Null entries for a missing intro or missing buttons are removed, so they leave no
            // gap.
            var text = Stack(Array.FindAll(texts, c => c != null));
            header.Controls.Add(text, 1, 0);

            // Angedockt an ein schmaleres Fenster wird der Text schmaler umbrochen statt abgeschnitten.
            header.Resize += (s, e) =>
            {
                // The room is the smaller of the planned width and what the docked header now
                // offers: for a client width of 400 and a 40-pixel icon, 400 - 32 - 40 - 12 = 316.
                // Labels are only changed when the room exceeds 100, and the room never exceeds
                // textWidth.
                int room = Math.Min(textWidth, header.ClientSize.Width - header.Padding.Horizontal - icon.Width - 12);
                foreach (Control c in text.Controls)
                {
                    if (c is Label && c.MaximumSize.Width != room && room > 100) c.MaximumSize = new Size(room, 0);
                }
            };
            header.Paint += (s, e) =>
            {
                // A one-pixel line along the bottom separates the white header from the grey body.
                using (var pen = new Pen(Line))
                    e.Graphics.DrawLine(pen, 0, header.Height - 1, header.Width, header.Height - 1);
            };
            return header;
        }

        /// <summary>Weiße Leiste: links ein Text oder Link, rechts die Knöpfe.</summary>
        public static TableLayoutPanel Footer(Control left, params Button[] buttons)
        {
            var footer = new TableLayoutPanel
            {
                AutoSize = true,
                ColumnCount = 2,
                BackColor = Color.White,
                Padding = new Padding(16, 10, 16, 10),
                Margin = Padding.Empty,
            };
            // Column 0 takes all the leftover width, which pushes the auto-sized button column to
            // the right edge.
            footer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            footer.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            // The left control is optional; without it column 0 stays empty but still takes up the
            // spare width.
            if (left != null)
            {
                left.Anchor = AnchorStyles.Left;
                footer.Controls.Add(left, 0, 0);
            }
            var row = Row(buttons);
            row.Anchor = AnchorStyles.Right;
            footer.Controls.Add(row, 1, 0);
            // A one-pixel line along the top separates the footer from the body.
            footer.Paint += (s, e) =>
            {
                using (var pen = new Pen(Line))
                    e.Graphics.DrawLine(pen, 0, 0, footer.Width, 0);
            };
            return footer;
        }

        /// <summary>Weiße Karte mit Rahmen, <paramref name="width"/> breit, innen 16 Punkte Rand.</summary>
        public static TableLayoutPanel Card(int width, string title, params Control[] rows)
        {
            var card = new TableLayoutPanel
            {
                AutoSize = true,
                ColumnCount = 1,
                BackColor = Color.White,
                Padding = new Padding(16, 12, 16, 14),
                Margin = new Padding(0, 0, 0, 12),
            };
            // Subtracting 32 removes the 16 + 16 horizontal padding, so the card's outer width
            // comes out at the requested width.
            card.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, width - 32));
            if (title != null)
            {
                // The title is added before the rows, so it becomes the first line in the single
                // column.
                card.Controls.Add(new Label
                {
                    Text = title,
                    AutoSize = true,
                    Font = CardTitleFont(),
                    ForeColor = Ink,
                    Margin = new Padding(0, 0, 0, 8),
                });
            }
            card.Controls.AddRange(rows);
            card.Paint += (s, e) =>
            {
                using (var pen = new Pen(Line))
                    e.Graphics.DrawRectangle(pen, 0, 0, card.Width - 1, card.Height - 1);
            };
            return card;
        }

        public static Label Hint(string text, int width) => Note(text, width, Muted, new Padding(0, 6, 0, 0));

        public static Label Note(string text, int width, Color color, Padding margin)
        {
            // MaximumSize with height 0 lets the label wrap at width and grow as tall as its text
            // needs.
            return new Label
            {
                Text = text,
                AutoSize = true,
                MaximumSize = new Size(width, 0),
                ForeColor = color,
                Margin = margin,
            };
        }

        /// <summary>
        /// Starts empty; its text and colour are set later through Say.
        /// </summary>
        public static Label Status(int width) => Note(string.Empty, width, Muted, new Padding(0, 4, 0, 8));

        /// <summary>Zeigt <paramref name="text"/> rot (Fehler) oder grau; null leert die Zeile.</summary>
        public static void Say(Label label, string text, bool error)
        {
            // Null is turned into an empty string, which clears the line; the colour is reset on
            // every call, so an earlier error colour does not stay.
            label.Text = text ?? string.Empty;
            label.ForeColor = error ? Danger : Muted;
        }

        public static Label Chip()
        {
            // It has no text or colours until SetChip fills them in.
            return new Label
            {
                AutoSize = true,
                Font = StrongFont(),
                Padding = new Padding(8, 3, 8, 3),
                Margin = new Padding(0, 3, 10, 0),
            };
        }

        public static void SetChip(Label chip, string text, Color back, Color fore)
        {
            chip.Text = text;
            chip.BackColor = back;
            chip.ForeColor = fore;
        }

        /// <summary>Grauer Platzhalter im leeren Feld, solange es nicht den Fokus hat.</summary>
        public static void Cue(TextBox box, string text)
        {
            // The cue is a child label placed inside the TextBox at (1,1), and it copies the box's
            // background colour at the moment of this call.
            var cue = new Label
            {
                Text = text,
                AutoSize = true,
                ForeColor = Muted,
                BackColor = box.BackColor,
                Location = new Point(1, 1),
                Cursor = Cursors.IBeam,
            };
            cue.Click += (s, e) => box.Focus();
            // Visibility is only updated by these events, so text set in code while the box has no
            // focus also hides or shows the cue.
            box.TextChanged += (s, e) => cue.Visible = box.Text.Length == 0 && !box.Focused;
            box.Enter += (s, e) => cue.Visible = false;
            // On leaving the box, the cue returns only if the box is still empty.
            box.Leave += (s, e) => cue.Visible = box.Text.Length == 0;
            box.Controls.Add(cue);
        }

        public static Button Primary(string text) => Flat(text, Brand, Color.White, Brand);

        public static Button Plain(string text) => Flat(text, Color.White, Ink, Line);

        private static Button Flat(string text, Color back, Color fore, Color border)
        {
            var button = new Button
            {
                Text = text,
                AutoSize = true,
                MinimumSize = new Size(88, 30),
                Padding = new Padding(8, 0, 8, 0),
                Margin = new Padding(8, 0, 0, 0),
                FlatStyle = FlatStyle.Flat,
                BackColor = back,
                ForeColor = fore,
                UseVisualStyleBackColor = false,
            };
            // Flat buttons draw their border from FlatAppearance; the primary button uses its own
            // fill colour, so it shows no separate outline.
            button.FlatAppearance.BorderColor = border;
            return button;
        }

        public static FlowLayoutPanel Row(params Control[] controls)
        {
            var row = new FlowLayoutPanel
            {
                AutoSize = true,
                WrapContents = false,
                Margin = Padding.Empty,
            };
            row.Controls.AddRange(controls);
            return row;
        }

        /// <summary>Beschriftung über dem Eingabefeld.</summary>
        public static Control Field(string label, Control input)
        {
            // The input's own margin is cleared, so only the label's 3-point bottom margin
            // separates the two.
            input.Margin = Padding.Empty;
            var field = Stack(new Control[]
            {
                new Label { Text = label, AutoSize = true, ForeColor = Ink, Margin = new Padding(0, 0, 0, 3) },
                input,
            });
            field.Margin = new Padding(0, 0, 0, 10);
            return field;
        }

        private static FlowLayoutPanel Stack(Control[] rows)
        {
            var stack = Row(rows);
            // Turning a Row top-down keeps its auto-size and no-wrap settings, so each row stays
            // on its own line at its own width.
            stack.FlowDirection = FlowDirection.TopDown;
            return stack;
        }
    }
}
