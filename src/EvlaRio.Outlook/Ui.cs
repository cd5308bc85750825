/*
 * Shows message boxes titled "EvlaRio", owned by whichever window is currently in the foreground
 * so that they appear in front of it.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace EvlaRio.Outlook
{
    /// <summary>Small user-interface helpers for informing or asking the user.</summary>
    internal static class Ui
    {
        public const string Title = "EvlaRio";

        public static void Info(string text)
        {
            MessageBox.Show(OutlookWindow.Owner(), text, Title, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        public static void Warn(string text)
        {
            MessageBox.Show(OutlookWindow.Owner(), text, Title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        /// <summary>
        /// The second button, No, is the default, so pressing Enter without choosing returns false.
        /// </summary>
        public static bool Confirm(string text)
        {
            var result = MessageBox.Show(OutlookWindow.Owner(), text, Title,
                                         MessageBoxButtons.YesNo, MessageBoxIcon.Question,
                                         MessageBoxDefaultButton.Button2);

            return result == DialogResult.Yes;
        }
    }

    /// <summary>
    /// Wraps the foreground window handle so that message boxes are shown in front of the
    /// currently active window.
    /// </summary>
    internal sealed class OutlookWindow : IWin32Window
    {
        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();

        private OutlookWindow(IntPtr handle)
        {
            Handle = handle;
        }

        public IntPtr Handle { get; }

        /// <summary>
        /// Returns null when Windows reports no foreground window, so the message box is shown
        /// without an owner.
        /// </summary>
        public static IWin32Window Owner()
        {
            var handle = GetForegroundWindow();
            return handle == IntPtr.Zero ? null : new OutlookWindow(handle);
        }
    }
}
