using System;
using System.Drawing;
using System.Windows.Forms;

namespace EvlaRio.Outlook
{
    /// <summary>Längen in Punkten bei 96 dpi, umgerechnet auf den Bildschirm.</summary>
    internal static class Dpi
    {
        /// <summary>
        /// Measured once from the screen's device context when the class is first used. A DPI
        /// change later in the session does not update it.
        /// </summary>
        private static readonly float Factor = Measure();

        /// <summary>
        /// Scales a length given for 96 dpi. At 144 dpi the factor is 1.5, so S(16) returns 24.
        /// </summary>
        public static int S(int value) => (int)Math.Round(value * Factor);

        /// <summary>Das Fenster skaliert sich selbst, wenn der Bildschirm nicht 96 dpi hat.</summary>
        public static void Setup(Form form)
        {
            form.AutoScaleDimensions = new SizeF(96f, 96f);
            form.AutoScaleMode = AutoScaleMode.Dpi;
        }

        private static float Measure()
        {
            using (var graphics = Graphics.FromHwnd(IntPtr.Zero))
                return graphics.DpiX / 96f;
        }
    }
}
