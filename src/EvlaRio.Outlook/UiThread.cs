using System.Threading;
using System.Windows.Forms;

namespace EvlaRio.Outlook
{
    /// <summary>
    /// Sorgt dafür, dass Fortsetzungen nach einem await wieder auf dem Oberflächen-Thread laufen.
    /// </summary>
    internal static class UiThread
    {
        /// <summary>
        /// Setzt auf dem aktuellen Thread einen Windows-Forms-Synchronisationskontext,
        /// falls noch keiner gesetzt ist.
        /// </summary>
        public static void Ensure()
        {
            // Any other context is replaced, not only a missing one. An existing Windows Forms
            // context is kept, so repeated calls are harmless.
            if (SynchronizationContext.Current is WindowsFormsSynchronizationContext) return;
            // The new context posts to the calling thread, so this must run on the UI thread.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        }
    }
}
