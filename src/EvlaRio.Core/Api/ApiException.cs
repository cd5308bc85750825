using System;

namespace EvlaRio.Core.Api
{
    /// <summary>Einteilung des Fehlschlags, damit der Aufrufer den richtigen Hinweis anzeigen kann.</summary>
    public enum ApiErrorKind
    {
        /// <summary>Netz nicht erreichbar oder unerwartete Antwort — Hinweis auf Internetverbindung.</summary>
        Network,
        Unauthorized,
        Forbidden,
        NotFound,
        Validation,
        RateLimited,
        Server,
        Unknown,
    }

    /// <summary>Fehler bei der Kommunikation mit dem Server.</summary>
    public sealed class ApiException : Exception
    {
        public ApiException(ApiErrorKind kind, int status, string message, Exception inner = null) : base(message, inner)
        {
            Kind = kind;
            Status = status;
        }

        /// <summary>
        /// Selects which fixed hint UserMessage shows when the text does not come from the server.
        /// </summary>
        public ApiErrorKind Kind { get; }

        /// <summary>HTTP-Statuscode, bei Netzfehlern 0.</summary>
        public int Status { get; }

        /// <summary>Meldung vom Server geliefert und für den Benutzer bestimmt.</summary>
        public bool FromServer { get; internal set; }

        /// <summary>401 mit gespeichertem Zugang — der Server hat die Freigabe widerrufen.</summary>
        public bool TokenRejected { get; internal set; }

        public string UserMessage
        {
            get
            {
                // Server-supplied text is shown unchanged and takes precedence over any
                // kind-specific hint.
                if (FromServer) return Message;
                switch (Kind)
                {
                    case ApiErrorKind.Network:
                        // The technical message stays in parentheses so the network cause remains
                        // visible to the user.
                        return "EvlaRio ist nicht erreichbar. Bitte prüfen Sie die Internetverbindung. (" + Message + ")";
                    case ApiErrorKind.Unauthorized:
                        return "Ihr Zugang ist abgelaufen oder wurde entfernt. Bitte registrieren Sie das Add-in erneut.";
                    case ApiErrorKind.RateLimited:
                        return "Zu viele Versuche. Bitte warten Sie einige Minuten.";
                    // Forbidden, NotFound, Validation, Server and Unknown have no fixed hint and
                    // show the raw message.
                    default:
                        return Message;
                }
            }
        }
    }
}
