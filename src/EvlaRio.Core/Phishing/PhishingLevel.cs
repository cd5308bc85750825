namespace EvlaRio.Core.Phishing
{
    /// <summary>Einstufung einer Mail; der Standardwert zeigt keine Warnleiste.</summary>
    public enum PhishingLevel
    {
        /// <summary>Eigener Absender oder nichts zu prüfen.</summary>
        OwnSender,
        /// <summary>Externer Absender: gelbe Leiste.</summary>
        Unknown,
        /// <summary>Verdächtig: rote Leiste.</summary>
        Suspicious,
    }
}
