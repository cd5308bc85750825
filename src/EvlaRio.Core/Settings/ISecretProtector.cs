namespace EvlaRio.Core.Settings
{
    /// <summary>Schützt den Zugangsschlüssel auf der Platte.</summary>
    public interface ISecretProtector
    {
        /// <summary>
        /// Returns the form stored on disk; Unprotect turns it back.
        /// </summary>
        string Protect(string plain);
        string Unprotect(string protectedValue);
    }
}
