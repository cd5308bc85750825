/*
 * Draws the placeholder icons used by the windows. Each icon is a filled circle in a Look colour
 * with white bold letters, drawn fresh at the requested pixel size on every call. Gear can add a
 * red dot, and Suitcase switches colour with its flag. Each call returns a new bitmap that the
 * caller must dispose.
 */
using System.Drawing;
using System.Drawing.Drawing2D;

namespace EvlaRio.Outlook
{
    /// <summary>Die Symbole der Fenster. Solange es keine Grafik gibt: eine Marke mit Buchstaben.</summary>
    internal static class Icons
    {
        public static Image Mail(int size) => Mark(size, "@", Look.Brand);

        public static Image Calendar(int size) => Mark(size, "31", Look.Brand);

        public static Image Cloud(int size) => Mark(size, "C", Look.Brand);

        public static Image People(int size) => Mark(size, "G", Look.Brand);

        public static Image Archive(int size) => Mark(size, "A", Look.Brand);

        /// <param name="badge">true: mit rotem Punkt, etwa wenn ein Update bereitliegt.</param>
        public static Image Gear(bool badge, int size)
        {
            var image = Mark(size, "E", Look.Brand);
            if (badge)
            {
                using (var graphics = Graphics.FromImage(image))
                using (var brush = new SolidBrush(Look.Danger))
                {
                    graphics.SmoothingMode = SmoothingMode.AntiAlias;
                    // The dot sits in the top-right corner. For size 32 it starts at x 19.2 with a
                    // diameter of 12.8, so it ends at the right edge.
                    graphics.FillEllipse(brush, size * 0.6f, 0, size * 0.4f, size * 0.4f);
                }
            }
            return image;
        }

        /// <param name="active">true: die Abwesenheitsnotiz ist eingeschaltet (grün).</param>
        public static Image Suitcase(int size, bool active) => Mark(size, "U", active ? Look.Success : Look.Brand);

        private static Bitmap Mark(int size, string text, Color color)
        {
            // A Bitmap rather than any other Image, which Look.Window depends on when it casts the
            // icon to Bitmap to get an icon handle.
            var image = new Bitmap(size, size);
            using (var graphics = Graphics.FromImage(image))
            using (var brush = new SolidBrush(color))
            using (var font = new Font("Segoe UI", size * 0.4f, FontStyle.Bold, GraphicsUnit.Pixel))
            using (var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
            {
                graphics.SmoothingMode = SmoothingMode.AntiAlias;
                // The diameter is size - 1, so the right and bottom edges of the anti-aliased
                // circle stay inside the bitmap.
                graphics.FillEllipse(brush, 0, 0, size - 1, size - 1);
                graphics.DrawString(text, font, Brushes.White, new RectangleF(0, 0, size, size), format);
            }
            return image;
        }
    }
}
