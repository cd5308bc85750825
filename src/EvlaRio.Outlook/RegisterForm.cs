/*
 * Registers this Outlook with a mailbox address and password through a client created just for the
 * call, and keeps the returned registration in Result for the caller. Register and the Enter key
 * both run RegisterAsync, which checks the input, disables the button during the request, and
 * either stores a result carrying a token and closes with DialogResult OK, or shows the error and
 * enables the button again. On success the password field is emptied.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows.Forms;
using EvlaRio.Core.Api;

namespace EvlaRio.Outlook
{
    // Anmeldung mit dem Postfach, fuer das dieses Outlook eingerichtet wird.
    //
    // Zwei Felder, Hinweis, Link "Noch kein Kunde?", Abbrechen / Registrieren.
    internal sealed class RegisterForm : Form
    {
        /// <summary>
        /// Shared by both input fields, the status label, the note and the header.
        /// </summary>
        const int FieldWidth = 380;
        const string Intro =
            "Melden Sie dieses Outlook mit Ihrem Postfach bei EvlaRio an. Danach stellen "
            + "Sie Ihre Abwesenheitsnotiz direkt hier ein.";
        const string SignupUrl = "https://kunden.mailanbieter.example";

        /// <summary>
        /// Server address given to the client that RegisterAsync creates without credentials.
        /// </summary>
        readonly string _server;
        readonly TextBox _email = new TextBox { Width = FieldWidth };
        readonly TextBox _password = new TextBox { Width = FieldWidth, UseSystemPasswordChar = true };
        readonly Label _status = Look.Status(FieldWidth);
        readonly Button _register = Look.Primary("Registrieren");

        public RegisterForm(string server, string email)
        {
            _server = server;
            Look.Dialog(this, "Registrieren", Icons.Mail(32));
            ShowInTaskbar = true;
            MinimizeBox = true;
            StartPosition = FormStartPosition.CenterScreen;

            Label note = Look.Note(
                "Nur für Kunden von EvlaRio. Ihr Kennwort wird nicht gespeichert; das Add-in erhält "
                + "einen eigenen Zugangsschlüssel, den Sie im Kundenportal jederzeit entfernen können.",
                FieldWidth, Look.Muted,
                margin: new Padding(0, 0, 0, 12));

            LinkLabel signup = new LinkLabel { Text = "Noch kein Kunde? kunden.mailanbieter.example", AutoSize = true, LinkColor = Look.Brand };
            signup.LinkClicked += (s, e) =>
            {
                try
                {
                    // Opening an address through Process.Start can throw when no program handles
                    // it; the exception is ignored so the dialog stays usable.
                    Process.Start(SignupUrl);
                }
                catch (Exception)
                {
                    // Kein Browser verfuegbar – die Adresse steht im Text.
                }
            };

            Button cancel = Look.Plain("Abbrechen");
            cancel.Click += (s, e) => Close();
            _register.Click += async (s, e) => await RegisterAsync();

            Look.Compose(this,
                Look.Header("Bei EvlaRio registrieren", Intro, Icons.Mail(32), FieldWidth),
                Look.Body(
                    Look.Field("E-Mail-Adresse", _email),
                    Look.Field("Kennwort des Postfachs", _password),
                    note, _status),
                Look.Footer(signup, _register, cancel));

            // Enter runs the registration and Escape closes the dialog.
            AcceptButton = _register;
            CancelButton = cancel;

            _email.Text = email ?? string.Empty;
            // When an address was passed in, focus goes straight to the password field.
            Shown += (s, e) => (_email.Text.Length == 0 ? (Control)_email : _password).Focus();
        }

        // Gesetzt, wenn der Server die Anmeldung angenommen hat.
        public RegisterResult Result { get; private set; }

        /// <summary>
        /// Device label sent with the registration, built from the machine name.
        /// </summary>
        static string Device
        {
            get { return Environment.MachineName + " (Outlook)"; }
        }

        async Task RegisterAsync()
        {
            string email = _email.Text.Trim();
            // Only a minimal check: the address needs an '@' after at least one character, so "@x"
            // fails and "a@" passes; the server judges the rest.
            if (email.Length == 0 || email.IndexOf('@') <= 0 || _password.Text.Length == 0)
            {
                Look.Say(_status, "Bitte E-Mail-Adresse und Kennwort des Postfachs eingeben.", true);
                return;
            }

            UiThread.Ensure();
            // Disabled during the request so Enter or a click cannot start a second registration.
            _register.Enabled = false;
            UseWaitCursor = true;
            Look.Say(_status, "Anmeldung wird geprüft …", false);
            try
            {
                // Eigener Client ohne Zugangsschluessel: den gibt es beim Registrieren noch nicht.
                using (ApiClient client = new ApiClient(_server, null, null, TimeSpan.FromSeconds(45)))
                {
                    Result = await client.RegisterAsync(email, _password.Text, Device);
                }
                if (IsDisposed) return;

                // A response without a token counts as failure and Result is reset, so callers
                // never see a result lacking a token.
                if (Result == null || string.IsNullOrEmpty(Result.Token))
                {
                    Result = null;
                    Look.Say(_status, "Unerwartete Antwort vom Server. Bitte später noch einmal versuchen.", true);
                    return;
                }

                _password.Text = string.Empty;
                // Set before Close, so a ShowDialog caller receives OK and can read Result.
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (ApiException ex)
            {
                if (!IsDisposed) Look.Say(_status, ex.UserMessage, true);
            }
            catch (Exception ex)
            {
                if (!IsDisposed) Look.Say(_status, "Fehler: " + ex.Message, true);
            }
            finally
            {
                // On every path except disposal, the button and cursor are restored for another
                // attempt.
                if (!IsDisposed)
                {
                    _register.Enabled = true;
                    UseWaitCursor = false;
                }
            }
        }
    }
}
