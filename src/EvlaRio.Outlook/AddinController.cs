/*
 * Coordinates an Outlook add-in. It loads the settings and the stored access token from one
 * directory, builds the mail, calendar, cloud and warning helpers in Start, and drives them from
 * three Windows Forms timers on the UI thread. Most features are gated twice: first by
 * registration (a stored token that Token returns), then by the server's list of booked modules.
 * Server calls mostly create a short-lived ApiClient from the current token through Client and
 * dispose it afterwards. A rejected token leads to TokenRejected, which clears the registration.
 * Windows are kept as single instances in fields that their FormClosed handlers reset to null.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;
using EvlaRio.Core;
using EvlaRio.Core.Api;
using EvlaRio.Core.Settings;

namespace EvlaRio.Outlook
{
    using Outlook = Microsoft.Office.Interop.Outlook;

    /// <summary>Schlanker Taktgeber: hält Einstellungen und Abwesenheitsnotiz und öffnet Fenster.</summary>
    internal sealed class AddinController : IDisposable
    {
        private readonly Outlook.Application _app;
        /// <summary>
        /// One directory holds the settings, the log file log.txt (see OpenLog) and the calendar
        /// sync data, and it stays fixed for the lifetime of the controller.
        /// </summary>
        private readonly string _directory = AddinSettings.DefaultDirectory();
        /// <summary>
        /// Every token read and write goes through this protector, so IsRegistered depends on it
        /// returning the stored token.
        /// </summary>
        private readonly ISecretProtector _protector = new DpapiProtector();
        /// <summary>
        /// These are Windows Forms timers, so their Tick handlers run on the Outlook UI thread.
        /// Each starts with a short first interval and switches to its long period on the first
        /// tick.
        /// </summary>
        private Timer _updateTimer, _vacationTimer;
        private RegisterForm _registerForm;
        private OutOfOfficeForm _vacationForm;
        private SettingsForm _settingsForm;
        private SharedMailboxesForm _sharedForm;
        private GroupSender _groupSender;
        private GroupTrash _groupTrash;
        private Timer _syncTimer;
        private SyncLogCleaner _syncLogs;
        private CalendarSync _sync;
        private SignatureSync _signature;
        private PhishingGuard _phishing;
        private CalendarsForm _calendarsForm;
        private ArchiveForm _archiveForm;
        private SendGuard _sendGuard;
        private CloudAttach _cloud;
        private CloudBrowserForm _cloudForm;
        private CloudEditor _cloudEditor;
        /// <summary>
        /// Holds the last version announced by a notice, so the same available version is announced
        /// only once while this controller lives.
        /// </summary>
        private Version _updateNoticed;
        /// <summary>
        /// Set only while LoadUpdateAsync runs; CheckForUpdateAsync and InstallUpdateAsync return
        /// early while it is true.
        /// </summary>
        private bool _updateRunning;
        /// <summary>
        /// Holds the addresses of mailboxes shared with the user below level 2, which the group
        /// sender refuses. The field is replaced with a new set rather than changed in place. The
        /// sender's predicate reads the field on every call, so it sees the latest set.
        /// </summary>
        private HashSet<string> _readOnlyShares = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public AddinController(Outlook.Application app)
        {
            _app = app;
            // Settings load at construction, so IsRegistered and the server address work before
            // Start. The timers and helpers are only created by Start.
            Settings = AddinSettings.Load(_directory);
        }

        public AddinSettings Settings { get; }

        public event EventHandler StateChanged;

        /// <summary>
        /// Registered means a token is stored and Token also returns it; a stored token for which
        /// Token yields null counts as unregistered.
        /// </summary>
        public bool IsRegistered => Settings.HasToken && Settings.Token(_protector) != null;

        /// <summary>Abwesenheitsnotiz am GALVAVO-Server; wird immer frisch abgerufen.</summary>
        public VacationInfo Vacation { get; private set; }

        /// <summary>Gebuchte Module der Firma; null, solange sie nicht bekannt sind.</summary>
        public List<string> Modules { get; private set; }

        /// <summary>Unbekannt gilt als gebucht, damit ein Fehlschlag vor dem ersten Abruf nichts
        /// sperrt, was der Server schon erlaubt.</summary>
        public bool HasModule(string module) =>
            Modules == null || Modules.Contains(module);

        /// <summary>
        /// Fetches the account and replaces Modules. Exceptions from MeAsync are not caught here;
        /// they reach SyncAsync or RefreshVacationAsync, whose handlers deal with rejected tokens.
        /// </summary>
        private async Task RefreshModulesAsync()
        {
            MeInfo me;
            using (var client = Client())
            {
                me = await client.MeAsync();
            }
            var before = Modules;
            // A missing account answer becomes null, which HasModule treats as all modules booked.
            var now = me == null ? null : me.Modules;
            // The null comparison runs first, so SequenceEqual never meets a null list. Before
            // null and now [kalender] counts as changed by the first clause alone. With both lists
            // set, order counts, so [a, b] followed by [b, a] is also a change.
            var changed = (before == null) != (now == null) ||
                (now != null && !now.SequenceEqual(before));
            Modules = now;
            if (changed)
            {
                // A null list is logged as all and an empty one as none. StateChanged fires only
                // on a real change, not on every poll.
                Log("Bausteine: " + (now == null ? "alle" : now.Count == 0 ? "keine" : string.Join(", ", now)));
                Changed();
            }
        }

        /// <summary>Meldet dem Anwender, wenn ein Baustein für die Firma nicht gebucht ist.</summary>
        private bool Booked(string module, string name)
        {
            // Returns true silently when the module is booked or the list is still unknown.
            // Otherwise it informs the user and returns false, and the caller simply stops.
            if (HasModule(module)) return true;
            Ui.Info("„" + name + "“ ist für Ihre Firma nicht freigeschaltet. Bitte wenden Sie sich an GALVAVO.");
            return false;
        }

        public string LogDirectory => _directory;

        public void Start()
        {
            // Logs the running version and the registration state; every helper and timer below is
            // created here, not in the constructor.
            Log("Gestartet, Version " + RunningVersion + (IsRegistered ? ", registriert als " + Settings.Email : ", nicht registriert"));

            // Fällig: 15 s nach dem Start, dann jede halbe Stunde.
            _vacationTimer = new Timer { Interval = 15000 };
            // The first tick raises the interval to 30 minutes before fetching, so later ticks
            // follow the long period. Errors are handled inside RefreshVacationAsync.
            _vacationTimer.Tick += async (s, e) =>
            {
                UiThread.Ensure();
                _vacationTimer.Interval = 30 * 60 * 1000;
                await RefreshVacationAsync();
            };
            _vacationTimer.Start();

            // Neue Version: kurz nach dem Start, dann alle sechs Stunden.
            _updateTimer = new Timer { Interval = 60000 };
            // Follows the same pattern: the first check comes a minute after start, then every six
            // hours, and CheckForUpdateAsync catches its own errors.
            _updateTimer.Tick += async (s, e) =>
            {
                UiThread.Ensure();
                _updateTimer.Interval = 6 * 3600 * 1000;
                await CheckForUpdateAsync();
            };
            _updateTimer.Start();

            try
            {
                // Helpers built inside try blocks may fail on construction. The failure is logged
                // and the field stays null, and later code checks these fields for null. This
                // predicate allows sending as any address that is not in the read-only set.
                _groupSender = new GroupSender(_app, Log,
                    address => !_readOnlyShares.Contains(address));
            }
            catch (Exception e) { Log("Gruppenpostfach-Absender nicht aktiv: " + e.Message); }

            try { _groupTrash = new GroupTrash(_app, Log); }
            catch (Exception e) { Log("Gruppenpostfach-Papierkorb nicht aktiv: " + e.Message); }

            // The sync gets the client factory and the registered address as delegates. It
            // therefore follows a later registration or sign-out without being rebuilt, and an
            // unregistered user yields a null address.
            _sync = new CalendarSync(_app, Client, () => IsRegistered ? Settings.Email : null, _directory, Log);
            _signature = new SignatureSync(_app, Log);
            try
            {
                // Each phishing report creates and disposes its own client.
                _phishing = new PhishingGuard(_app, Log,
                    async (sender, subject) =>
                    {
                        using (var client = Client())
                        {
                            return await client.ReportPhishingAsync(sender, subject);
                        }
                    });
            }
            catch (Exception e) { Log("Phishing-Warnung nicht aktiv: " + e.Message); }
            // Cloud clients use a 10-minute timeout. The ownership check reads _sendGuard only
            // when it is called, which matters because _sendGuard is created further down. Until
            // then, or if its construction failed, no mail counts as own.
            _cloud = new CloudAttach(
                () => Client(TimeSpan.FromMinutes(10)),
                mail => _sendGuard != null && _sendGuard.IsOwn(mail),
                Log);
            _cloudEditor = new CloudEditor(
                () => Client(TimeSpan.FromMinutes(10)),
                () => IsRegistered ? Settings.Email : null, Log);
            try
            {
                // Unlike HasModule, the enabling check treats an unknown module list as not
                // booked, so this feature stays off until a successful fetch lists senden. The
                // last delegate hands each mail to the cloud interceptor only when registered with
                // the cloud module booked; otherwise it returns false.
                _sendGuard = new SendGuard(_app,
                    () => IsRegistered && Modules != null && Modules.Contains("senden"),
                    () => Settings.UndoSeconds,
                    () => IsRegistered ? Settings.Email : null,
                    async id =>
                    {
                        using (var client = Client())
                        {
                            return await client.CancelScheduledAsync(id);
                        }
                    },
                    Log,
                    (mail, resend) => IsRegistered && HasModule("cloud")
                        ? _cloud.Intercept(mail, resend)
                        : false);
            }
            catch (Exception e) { Log("Senden rückgängig nicht aktiv: " + e.Message); }
            // Each sync tick first cleans old sync logs and then syncs. A cleaner failure is
            // logged and does not stop the sync.
            _syncLogs = new SyncLogCleaner(_app, Log);
            _syncTimer = new Timer { Interval = 45000 };   // nach dem Start, dann alle 5 Minuten
            _syncTimer.Tick += async (s, e) =>
            {
                UiThread.Ensure();
                // After the first tick at 45 seconds, the period becomes 5 minutes (300000 ms).
                _syncTimer.Interval = 300000;
                try { _syncLogs.Run(); }
                catch (Exception x) { Log("Synchronisierungsprotokolle: " + x.Message); }
                // Runs non-interactively, so errors go to the log or a notice rather than a
                // message box.
                await SyncAsync(false);
            };
            _syncTimer.Start();
        }

        public DateTime? LastSync => _sync?.LastRun;

        /// <summary>Kalender und Kontakte gegen den GALVAVO-Server angleichen.</summary>
        public async Task SyncAsync(bool interactive)
        {
            // Does nothing before Start has created the sync helper or while the user is
            // unregistered.
            if (!IsRegistered || _sync == null) return;
            try
            {
                // Modules are refreshed first because every later step depends on HasModule. A
                // failure here skips the whole run and goes to the catch below.
                await RefreshModulesAsync();
                // Shares are fetched before the calendar run. Without the module, the read-only
                // set is emptied, so the group sender blocks no address.
                if (HasModule("freigaben")) await RefreshSharesAsync();
                else _readOnlyShares = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // The calendar and address book parts are switched by their own module flags
                // within one run.
                await _sync.RunAsync(HasModule("kalender"), HasModule("adressbuch"));
                if (HasModule("signatur")) await RefreshSignatureAsync();
                // Features whose module is not booked are reset: the phishing guard gets null data
                // and the cloud rules are cleared.
                if (HasModule("warnung")) await RefreshPhishingAsync();
                else _phishing?.Update(null);
                if (HasModule("cloud")) await RefreshCloudAsync();
                else if (_cloud != null) _cloud.Info = null;
                // StateChanged fires only after all steps finish. The Refresh helpers swallow
                // their own non-token API errors, so one unreachable part does not stop the
                // others.
                Changed();
            }
            catch (ApiException e) when (e.TokenRejected) { TokenRejected(interactive); }
            catch (Exception e)
            {
                // Any other error, including a failed module fetch, ends the run. It is always
                // logged and shown only when the user started the sync.
                Log("Abgleich Kalender/Adressbuch: " + e.Message);
                if (interactive) Ui.Warn("Der Abgleich der Kalender ist fehlgeschlagen: " + e.Message);
            }
        }

        private async Task RefreshSignatureAsync()
        {
            // API errors other than a rejected token are logged as not retrievable. Any other
            // exception, such as one from Apply, is logged as not set up. A rejected token passes
            // through to SyncAsync.
            try
            {
                SignatureInfo info;
                using (var client = Client())
                {
                    info = await client.SignatureAsync();
                }
                _signature.Apply(info, Settings.Email);
            }
            catch (ApiException e) when (!e.TokenRejected) { Log("Signatur: nicht abrufbar: " + e.Message); }
            catch (Exception e) when (!(e is ApiException)) { Log("Signatur: nicht eingerichtet: " + e.Message); }
        }

        private async Task RefreshPhishingAsync()
        {
            // Skipped when the guard failed to construct in Start. Only non-token API errors are
            // caught here; other exceptions reach SyncAsync.
            if (_phishing == null) return;
            try
            {
                PhishingInfo info;
                using (var client = Client()) { info = await client.PhishingInfoAsync(); }
                _phishing.Update(info);
            }
            catch (ApiException e) when (!e.TokenRejected) { Log("Phishing-Warnung: Angaben nicht abrufbar: " + e.Message); }
        }

        private async Task RefreshCloudAsync()
        {
            // The fetched rules replace _cloud.Info; after a caught error, the previous rules
            // stay.
            if (_cloud == null) return;
            try
            {
                using (var client = Client())
                {
                    _cloud.Info = await client.CloudInfoAsync();
                }
            }
            catch (ApiException e) when (!e.TokenRejected) { Log("Firmen-Cloud: Regeln nicht abrufbar: " + e.Message); }
        }

        /// <summary>„In der Cloud sichern …“ im Anhänge-Menü: die markierten Anhänge in die Firmen-Cloud laden.</summary>
        public void SaveToCloud(Outlook.AttachmentSelection selection)
        {
            // An empty selection ends silently, and an unregistered user gets the registration
            // window without a follow-up action.
            if (selection == null || selection.Count == 0) return;
            if (!IsRegistered) { ShowRegister(null); return; }
            if (!Booked("cloud", "Firmen-Cloud") || _cloud == null) return;
            _cloud.SaveSelection(selection);
        }

        /// <summary>Firmen-Cloud: Dateien holen, hochschieben, weitergeben – ohne zu verschicken.</summary>
        public void ShowCloud()
        {
            if (!IsRegistered) { ShowRegister(ShowCloud); return; }
            if (!Booked("cloud", "Firmen-Cloud")) return;
            // Reuses an open window: it is restored when minimized and brought forward instead of
            // opening a second one.
            if (_cloudForm != null && !_cloudForm.IsDisposed)
            {
                if (_cloudForm.WindowState == FormWindowState.Minimized) _cloudForm.WindowState = FormWindowState.Normal;
                _cloudForm.Activate();
                return;
            }
            // The cloud rules are read through a delegate, so the window sees rules refreshed by a
            // later sync. Passing false with the editor distinguishes this window from the modal
            // picker in InsertCloudLinks, which passes true and no editor.
            _cloudForm = new CloudBrowserForm(() => Client(TimeSpan.FromMinutes(10)), () => _cloud == null ? null : _cloud.Info,
                Log, () => OpenPortal("cloud"), false, _cloudEditor);
            // Resetting the field on close lets the next call create a fresh window.
            _cloudForm.FormClosed += (s, e) => _cloudForm = null;
            _cloudForm.Show(OutlookWindow.Owner());
        }

        /// <summary>„Link zur Datei einfügen“ im Anhänge-Menü: Dateien auswählen und die Links in die Mail
        /// setzen; ein Passwort wird danach angezeigt.</summary>
        public void InsertCloudLinks(Outlook.MailItem mail)
        {
            if (mail == null) return;
            if (!IsRegistered) { ShowRegister(null); return; }
            if (!Booked("cloud", "Firmen-Cloud")) return;
            List<SharedFile> files;
            string password;
            var until = default(DateTime);
            using (var form = new CloudBrowserForm(() => Client(TimeSpan.FromMinutes(10)),
                () => _cloud == null ? null : _cloud.Info, Log, () => OpenPortal("cloud"), true, null))
            {
                // The picker is modal and disposed at the end of the block, so its results are
                // copied out first. Cancelling or inserting nothing ends here.
                if (form.ShowDialog(OutlookWindow.Owner()) != DialogResult.OK || form.Inserted.Count == 0) return;
                files = form.Inserted;
                password = form.Password;
                until = form.Until;
            }
            try
            {
                // Inserting into the Outlook item may fail. The full exception goes to the log and
                // only its message to the user, and no password is shown then.
                CloudAttach.InsertLinks(mail, files, until);
            }
            catch (Exception e)
            {
                Log("Firmen-Cloud: Link nicht eingefügt: " + e);
                Ui.Warn("Der Link konnte nicht eingefügt werden: " + e.Message);
                return;
            }
            Log("Firmen-Cloud: " + files.Count + " Link(s) in Mail eingefügt");
            // The password is shown only after the links are in place, and only when the picker
            // produced one.
            if (password != null) CloudForm.ShowPassword(password, false);
        }

        /// <summary>Postfächer, die nur lesend freigegeben sind.</summary>
        private async Task RefreshSharesAsync()
        {
            try
            {
                MailboxSharing sharing;
                using (var client = Client())
                {
                    sharing = await client.MailboxSharingAsync();
                }
                // Entries with a level below 2 count as read-only: level 1 enters the set, level 2
                // does not. Addresses compare case-insensitively, and after a caught API error the
                // old set stays.
                _readOnlyShares = new HashSet<string>(
                    sharing.SharedWithMe.Where(s => s.Level < 2).Select(s => s.Address),
                    StringComparer.OrdinalIgnoreCase);
            }
            catch (ApiException e) when (!e.TokenRejected) { Log("Freigaben: Stand nicht abrufbar: " + e.Message); }
        }

        private ApiClient Client() => Client(null);

        private ApiClient Client(TimeSpan? timeout)
        {
            var token = Settings.Token(_protector);
            // Without a token the call fails as unauthorized before any request, so callers reach
            // their ApiException handlers.
            if (token == null) throw new ApiException(ApiErrorKind.Unauthorized, 401, "Nicht registriert.");
            // Each client is new and owned by the caller, who disposes it with using. Client()
            // passes no timeout.
            return new ApiClient(Settings.ServerUrl, token, null, timeout);
        }

        /// <summary>Registrieren. <paramref name="after"/> läuft nach Erfolg.</summary>
        public void ShowRegister(Action after)
        {
            // Only one registration window exists; a second call just activates it, and the after
            // action of that call is dropped.
            if (_registerForm != null && !_registerForm.IsDisposed)
            {
                if (_registerForm.WindowState == FormWindowState.Minimized) _registerForm.WindowState = FormWindowState.Normal;
                _registerForm.Activate();
                return;
            }
            // Prefills the stored address and falls back to Outlook's default SMTP address for a
            // first registration.
            var prefill = !string.IsNullOrEmpty(Settings.Email) ? Settings.Email : OutlookAccount.DefaultSmtpAddress(_app);
            var form = new RegisterForm(Settings.ServerUrl, prefill);
            form.FormClosed += (s, e) =>
            {
                _registerForm = null;
                var result = form.Result;
                // A window closed without a result leaves everything unchanged.
                if (result == null) return;
                UiThread.Ensure();
                // Registered is posted rather than called, so it runs after this FormClosed
                // handler has returned. UiThread.Ensure is called before
                // SynchronizationContext.Current is read.
                System.Threading.SynchronizationContext.Current.Post(_ => Registered(result, after), null);
            };
            _registerForm = form;
            form.Show();
            form.Activate();
        }

        private void Registered(RegisterResult result, Action after)
        {
            try
            {
                // The address, name, expiry and protected token are set and then saved together.
                // An exception in any of these steps lands in the catch below.
                Settings.Email = result.Email;
                Settings.Name = result.Name;
                Settings.TokenExpiresAt = result.ExpiresAt;
                Settings.SetToken(_protector, result.Token);
                Settings.Save(_directory);
                Log("Registriert als " + result.Email);
                Changed();
                // The follow-up action, for example reopening the window that required
                // registration, replaces the default notice.
                if (after != null) after();
                else NoticeForm.Notify("Registriert", "EvlaRio ist für " + result.Email + " eingerichtet.");
                // The vacation fetch starts without being awaited. RefreshVacationAsync handles
                // its own errors, so Registered returns at once.
                RefreshVacationAsync();   // gleich danach, nicht erst beim nächsten Zeitgeber
            }
            catch (Exception e)
            {
                Log("Registrieren: " + e);
                Ui.Warn("Die Registrierung konnte nicht gespeichert werden: " + e.Message);
            }
        }

        public async void SignOut()
        {
            // Declining the confirmation changes nothing.
            if (!Ui.Confirm("EvlaRio auf diesem PC abmelden?\n\nIhre Abwesenheitsnotiz bleibt unverändert.")) return;
            UiThread.Ensure();
            try
            {
                // The server logout is best effort, and any failure is only logged.
                using (var client = Client()) { await client.LogoutAsync(); }
            }
            catch (Exception e) { Log("Abmelden am Server nicht möglich: " + e.Message); }
            // Local registration is cleared whether or not the server logout worked.
            ClearRegistration();
            Log("Abgemeldet");
        }

        private void ClearRegistration()
        {
            // The token is removed and the settings saved before the cached state is reset.
            Settings.ClearToken();
            SaveSettings();
            Vacation = null;
            // Setting Modules back to null makes HasModule answer true for everything until the
            // next successful fetch.
            Modules = null;
            // Only the vacation window is closed here; other open windows stay.
            if (_vacationForm != null && !_vacationForm.IsDisposed) _vacationForm.Close();
            Changed();
        }

        /// <summary>Zugang am Server beendet – Registrierung aufheben. Nur einmal eine Meldung, auch
        /// wenn mehrere Aufrufe gleichzeitig merken, dass der Schlüssel fehlt.</summary>
        private void TokenRejected(bool interactive)
        {
            // The first caller clears the token. Later callers that also hit a rejected token find
            // HasToken false and return without a second message.
            if (!Settings.HasToken) return;
            Log("Zugangsschlüssel abgelehnt – neu registrieren");
            ClearRegistration();
            const string text = "Ihr Zugang für EvlaRio ist abgelaufen oder wurde im Kundenportal entfernt. Bitte registrieren Sie das Add-in erneut.";
            // User-started actions get a message box and the registration window, while background
            // runs only get a notice.
            if (interactive)
            {
                Ui.Info(text);
                ShowRegister(null);
            }
            else
            {
                NoticeForm.Notify("Bitte erneut registrieren", text + " (Registerkarte „EvlaRio“ → „Registrieren“)");
            }
        }

        /// <summary>Abwesenheitsnotiz am Server bearbeiten.</summary>
        public void ShowVacation()
        {
            if (!IsRegistered) { ShowRegister(ShowVacation); return; }
            if (!Booked("abwesenheit", "Abwesenheitsnotiz")) return;
            if (_vacationForm != null && !_vacationForm.IsDisposed)
            {
                if (_vacationForm.WindowState == FormWindowState.Minimized) _vacationForm.WindowState = FormWindowState.Normal;
                _vacationForm.Activate();
                return;
            }
            // Each backend delegate creates and disposes its own client for every call.
            // OwnAddress, by contrast, is captured once when the window opens.
            var backend = new VacationBackend
            {
                Load = async () => { using (var c = Client()) { return await c.VacationAsync(); } },
                Colleagues = async () => { using (var c = Client()) { return await c.ColleaguesAsync(); } },
                Save = async request => { using (var c = Client()) { return await c.SaveVacationAsync(request); } },
                OwnAddress = Settings.Email,
                Saved = info =>
                {
                    // A save updates the cached Vacation directly, so StateChanged listeners see
                    // it without another server fetch.
                    Vacation = info;
                    Log("Abwesenheitsnotiz gespeichert: " + VacationText.Summary(info, DateTime.Today));
                    Changed();
                },
                Rejected = e => TokenRejected(true),
                Log = Log,
            };
            _vacationForm = new OutOfOfficeForm(backend);
            _vacationForm.FormClosed += (s, e) => _vacationForm = null;
            _vacationForm.Show(OutlookWindow.Owner());
        }

        public async Task RefreshVacationAsync()
        {
            // Modules are refreshed on each vacation poll too, so the half-hourly timer also keeps
            // the module list current between syncs.
            if (!IsRegistered) return;
            try
            {
                await RefreshModulesAsync();
                // Without the module, the cached notice is dropped and listeners are told.
                if (!HasModule("abwesenheit"))
                {
                    Vacation = null;
                    Changed();
                    return;
                }
                VacationInfo info;
                // This fetch runs in the background, so a rejected token is handled without a
                // message box.
                using (var client = Client()) { info = await client.VacationAsync(); }
                Vacation = info;
                Changed();
            }
            catch (ApiException e) when (e.TokenRejected) { TokenRejected(false); }
            catch (Exception e) { Log("Abwesenheitsnotiz: Stand nicht abrufbar: " + e.Message); }
        }

        /// <summary>Kontoangaben vom Server; null, wenn nicht registriert oder nicht abrufbar.</summary>
        public async Task<MeInfo> LoadMeAsync()
        {
            if (!IsRegistered) return null;
            try
            {
                using (var client = Client()) { return await client.MeAsync(); }
            }
            catch (ApiException e) when (e.TokenRejected) { TokenRejected(false); }
            catch (Exception e) { Log("Konto: " + e.Message); }
            // Reached after either catch, so callers get either data or null.
            return null;
        }

        /// <summary>Gruppenpostfächer ein- und ausblenden.</summary>
        public void ShowShared()
        {
            if (!IsRegistered) { ShowRegister(ShowShared); return; }
            if (!Booked("gruppen", "Gruppenpostfächer")) return;
            if (_sharedForm != null && !_sharedForm.IsDisposed)
            {
                if (_sharedForm.WindowState == FormWindowState.Minimized) _sharedForm.WindowState = FormWindowState.Normal;
                _sharedForm.Activate();
                return;
            }
            var backend = new SharedBackend
            {
                Load = async () => { using (var c = Client()) { return await c.SharedAsync(); } },
                Save = async wanted =>
                {
                    // Saving uses its own client with a 2-minute timeout instead of Client().
                    using (var client = new ApiClient(Settings.ServerUrl, Settings.Token(_protector), null, TimeSpan.FromMinutes(2)))
                    { return await client.SaveSharedAsync(wanted); }
                },
                Saved = items =>
                {
                    var addresses = items.Where(i => i.Enabled).Select(i => i.Address).ToList();
                    Log("Gruppenpostfächer gespeichert: " + (addresses.Count > 0 ? string.Join(", ", addresses) : "keine"));
                    // A send/receive run is triggered so that newly shown mailbox folders appear
                    // without waiting.
                    RefreshFolders();
                    NoticeForm.Notify("Gruppenpostfächer gespeichert",
                        addresses.Count > 0
                            ? "Eingeblendet: " + string.Join(", ", addresses)
                              + ". Die Ordner erscheinen unter „Shared“; falls nicht sofort, auf " +
                                "„Senden/Empfangen“ klicken."
                            : "Alle Gruppenpostfächer sind ausgeblendet.");
                },
                Rejected = e => TokenRejected(true),
                Log = Log,
            };
            _sharedForm = new SharedMailboxesForm(backend);
            _sharedForm.FormClosed += (s, e) => _sharedForm = null;
            _sharedForm.Show(OutlookWindow.Owner());
        }

        /// <summary>Kalender von Kollegen auswählen, die in Outlook eingeblendet werden.</summary>
        public void ShowCalendars()
        {
            if (!IsRegistered) { ShowRegister(ShowCalendars); return; }
            if (!Booked("kalender", "Kalender")) return;
            if (_calendarsForm != null && !_calendarsForm.IsDisposed)
            {
                if (_calendarsForm.WindowState == FormWindowState.Minimized) _calendarsForm.WindowState = FormWindowState.Normal;
                _calendarsForm.Activate();
                return;
            }
            var backend = new CalendarsBackend
            {
                Load = async () => { using (var c = Client()) { return await c.CalendarsAsync(); } },
                Save = async wanted => { using (var c = Client()) { await c.SaveCalendarSubscriptionsAsync(wanted); } },
                Saved = wanted =>
                {
                    Log("Kalender von Kollegen eingeblendet: " + (wanted.Count > 0 ? string.Join(", ", wanted) : "keine"));
                    UiThread.Ensure();
                    // The sync is posted to run after Saved returns. It runs interactively, so a
                    // failure shows a warning, and the new calendars arrive through it.
                    System.Threading.SynchronizationContext.Current.Post(async _ => await SyncAsync(true), null);
                    NoticeForm.Notify("Kalender gespeichert",
                        "Die Kalender erscheinen in Outlook unter „Meine Kalender“, sobald der Abgleich durch ist.");
                },
                Rejected = e => TokenRejected(true),
                Log = Log,
            };
            _calendarsForm = new CalendarsForm(backend);
            _calendarsForm.FormClosed += (s, e) => _calendarsForm = null;
            _calendarsForm.Show(OutlookWindow.Owner());
        }

        /// <summary>GoBD-Archiv: Suche in den archivierten Postfächern, Ansehen, Export und Wiederherstellen.</summary>
        public void ShowArchive()
        {
            if (!IsRegistered) { ShowRegister(ShowArchive); return; }
            if (!Booked("archiv", "GoBD-Archiv")) return;
            if (_archiveForm != null && !_archiveForm.IsDisposed)
            {
                if (_archiveForm.WindowState == FormWindowState.Minimized) _archiveForm.WindowState = FormWindowState.Normal;
                _archiveForm.Activate();
                return;
            }
            var backend = new ArchiveBackend
            {
                Mailboxes = async () => { using (var c = Client()) { return await c.ArchiveMailboxesAsync(); } },
                Search = async query => { using (var c = Client()) { return await c.ArchiveSearchAsync(query); } },
                Message = async id => { using (var c = Client()) { return await c.ArchiveMessageAsync(id); } },
                Eml = async id => { using (var c = Client()) { return await c.ArchiveEmlAsync(id); } },
                // Zurückspielen vieler Mails kann dauern.
                Restore = async ids =>
                {
                    // Restoring uses a dedicated client with a 3-minute timeout.
                    using (var client = new ApiClient(Settings.ServerUrl, Settings.Token(_protector),
                        null, TimeSpan.FromMinutes(3))) { return await client.ArchiveRestoreAsync(ids); }
                },
                OpenPst = path => PstExport.Open(_app, path),
                Restored = (count, folder) =>
                {
                    Log("GoBD-Archiv: " + count + " Mails wiederhergestellt");
                    RefreshFolders();
                },
                Rejected = e => TokenRejected(true),
                Log = Log,
            };
            _archiveForm = new ArchiveForm(backend);
            _archiveForm.FormClosed += (s, e) => _archiveForm = null;
            _archiveForm.Show(OutlookWindow.Owner());
        }

        /// <summary>Senden/Empfangen anstoßen, damit neue Ordner und Mails gleich erscheinen.</summary>
        private void RefreshFolders()
        {
            // Passing false asks Outlook for no progress dialog, and failures are only logged.
            try { _app.Session.SendAndReceive(false); }
            catch (Exception e) { Log("Senden/Empfangen nicht möglich: " + e.Message); }
        }

        /// <summary>Wiedervorlage für die markierte(n) Mail(s) setzen.</summary>
        public async void AddFollowup(string choice)
        {
            if (!IsRegistered) { ShowRegister(null); return; }
            if (!Booked("wiedervorlage", "Wiedervorlage")) return;
            // Works on the current Outlook selection; an empty selection asks the user to select a
            // mail first.
            var items = FollowupItems.Selected(_app);
            if (items.Count == 0)
            {
                Ui.Info("Bitte markieren Sie zuerst eine Mail.");
                return;
            }
            // Stops only when no item has a Message-ID. Mixed selections continue, and the items
            // without one are skipped in the loop.
            if (items.TrueForAll(i => string.IsNullOrEmpty(i.MessageId)))
            {
                Ui.Info("Diese Mail hat keine Message-ID (z. B. ein Entwurf). Die Wiedervorlage geht nur mit empfangenen oder verschickten Mails.");
                return;
            }
            DateTime due;
            // datum opens a date dialog. Every other choice is turned into a time by
            // FollowupTimes.Resolve relative to now, without the future check below.
            if (choice == "datum")
            {
                using (var dialog = WhenForm.Followup(
                    items.Count == 1 ? items[0].Subject : (items.Count + " Mails"),
                    items.TrueForAll(i => i.Sent)))
                {
                    if (dialog.ShowDialog(OutlookWindow.Owner()) != DialogResult.OK) return;
                    due = dialog.Due;
                }
                // The chosen time must be more than one minute ahead; at 10:00, a choice of
                // 10:00:30 is refused.
                if (due <= DateTime.Now.AddMinutes(1))
                {
                    Ui.Info("Der Termin muss in der Zukunft liegen.");
                    return;
                }
            }
            else due = FollowupTimes.Resolve(choice, DateTime.Now);
            UiThread.Ensure();
            int done = 0, noReply = 0;
            string error = null;
            try
            {
                // One client serves all items, and a token rejection from any item ends the whole
                // loop.
                using (var client = Client())
                {
                    foreach (var item in items)
                    {
                        if (string.IsNullOrEmpty(item.MessageId)) continue;
                        try
                        {
                            // A sent mail becomes a no-reply follow-up that carries the recipient.
                            // A received mail becomes a plain mail follow-up without one. The due
                            // time is sent as Unix time.
                            await client.AddFollowupAsync(new FollowupRequest
                            {
                                MessageId = item.MessageId,
                                Kind = item.Sent ? "noreply" : "mail",
                                Due = FollowupTimes.ToUnix(due),
                                Subject = item.Subject,
                                Recipient = item.Sent ? item.Recipient : null,
                            });
                            done++;
                            if (item.Sent) noReply++;
                        }
                        catch (ApiException e) when (!e.TokenRejected
                            && e.Status >= 400 && e.Status < 500)
                        {
                            // A 4xx answer for one item is recorded and the loop goes on, keeping
                            // only the last message. Other API errors leave the loop for the outer
                            // catch, and items handled earlier stay set.
                            error = e.Message;
                        }
                    }
                }
            }
            catch (ApiException e) when (e.TokenRejected)
            {
                TokenRejected(true);
                return;
            }
            catch (Exception e)
            {
                Log("Wiedervorlage: " + e.Message);
                Ui.Warn("Die Wiedervorlage konnte nicht gesetzt werden: " + e.Message);
                return;
            }
            // For example, two items both refused with 4xx give done 0, and the warning names the
            // last error.
            if (done == 0)
            {
                Ui.Warn("Die Wiedervorlage konnte nicht gesetzt werden" + (error != null ? ": " + error : "."));
                return;
            }
            Log("Wiedervorlage: " + done + " Mails zum " + due.ToString("dd.MM.yyyy HH:mm"));
            var when = due.ToString("dddd, dd.MM.yyyy 'um' HH:mm 'Uhr'");
            // Tracing the text choice: one sent mail gives done 1 and noReply 1, so the no-reply
            // text appears. One received mail gives the plain text.
            var text = noReply == done
                ? "Falls bis " + when + " keine Antwort kommt, liegt die Mail mit „[Keine Antwort]“ in Ihrem Posteingang."
                : "Die Mail liegt " + when + " wieder ungelesen oben in Ihrem Posteingang.";
            // Any count above one replaces the text with the count and the date, whatever the mix
            // of sent and received.
            if (done > 1) text = done + " Mails, Termin " + when + ".";
            NoticeForm.Notify("Wiedervorlage gesetzt", text + (error != null ? "\n\nNicht alle Mails: " + error : string.Empty));
        }

        /// <summary>»Senden rückgängig«-Zeit; 0 schaltet die Rückholung wieder ab.</summary>
        public void SetUndoSeconds(int seconds)
        {
            // The value is normalized before storing; 0 switches undo off and is logged as off.
            Settings.UndoSeconds = SendLater.NormalizeUndo(seconds);
            SaveSettings();
            Log("Senden rückgängig: " + (Settings.UndoSeconds == 0 ? "aus" : Settings.UndoSeconds + " Sekunden"));
        }

        /// <summary>»Später senden« für die gerade offene Mail: Sie geht mit ihrem Zeitpunkt an den Server
        /// und wird von dort verschickt, auch wenn Outlook geschlossen ist.</summary>
        public void SendLaterFor(Outlook.MailItem mail)
        {
            if (mail == null) return;
            if (!IsRegistered) { ShowRegister(null); return; }
            if (!Booked("senden", "Zeitversetztes Senden") || _sendGuard == null) return;
            // Only mail that the guard recognizes as the user's own can be handed over.
            if (!_sendGuard.IsOwn(mail))
            {
                Ui.Info("„Später senden“ geht nur für Mails aus Ihrem Postfach "
                    + Settings.Email + ". Bitte wählen Sie es unter „Von“ aus.");
                return;
            }
            // At least one of To, CC or BCC must be filled.
            if (string.IsNullOrWhiteSpace(mail.To) && string.IsNullOrWhiteSpace(mail.CC)
                && string.IsNullOrWhiteSpace(mail.BCC))
            {
                Ui.Info("Bitte geben Sie zuerst einen Empfänger ein.");
                return;
            }
            var subject = string.IsNullOrEmpty(mail.Subject) ? "(ohne Betreff)" : mail.Subject;
            // Vorschlag: 8 Uhr morgens, ab 7 Uhr am nächsten Tag.
            var suggested = DateTime.Now.Hour >= 7
                ? DateTime.Today.AddDays(1).AddHours(8)
                : DateTime.Today.AddHours(8);
            DateTime due;
            // The dialog starts at the suggested time: at 06:30 that is today 08:00, and from
            // 07:00 on it is tomorrow 08:00. Its day limit comes from SendLater.MaxDelay.
            using (var dialog = new WhenForm("Später senden", "Der Mailserver verschickt „" + subject
                + "“ zum gewählten Zeitpunkt, auch wenn Outlook geschlossen ist (höchstens 4 Tage im Voraus). Bis dahin können "
                + "Sie den Versand im Kundenportal unter „Geplante Mails“ stoppen.", "Später senden",
                suggested, SendLater.MaxDelay.Days))
            {
                if (dialog.ShowDialog(OutlookWindow.Owner()) != DialogResult.OK) return;
                due = dialog.Due;
            }
            // The dialog result is checked again here: it must be more than one minute ahead.
            if (due <= DateTime.Now.AddMinutes(1))
            {
                Ui.Info("Der Zeitpunkt muss in der Zukunft liegen.");
                return;
            }
            // It must also be no later than now plus SendLater.MaxDelay.
            if (due > DateTime.Now + SendLater.MaxDelay)
            {
                Ui.Info("Höchstens 4 Tage im Voraus.");
                return;
            }
            try
            {
                // A false return from SendAt ends silently without the confirmation notice.
                // Exceptions are logged in full and shown by their message.
                if (!_sendGuard.SendAt(mail, due)) return;
            }
            catch (Exception e)
            {
                Log("Später senden: " + e);
                Ui.Warn("Die Mail konnte nicht gesendet werden: " + e.Message);
                return;
            }
            NoticeForm.Notify("Später senden",
                "„" + subject + "“ wird " + due.ToString("dddd, dd.MM.yyyy 'um' HH:mm 'Uhr'") + " verschickt.");
        }

        /// <summary>Kundenportal im Browser. Registriert wird ein Einmal-Link vom Server geholt; sonst
        /// oder bei einem Fehler öffnet sich die Startseite.</summary>
        public async void OpenPortal(string page = null)
        {
            // home is the normalized server address and the fallback on every failure path.
            var home = ApiClient.NormalizeServer(Settings.ServerUrl).ToString();
            // An optional page becomes a fragment appended to whichever address is opened; for
            // example, cloud gives #cloud.
            var anchor = string.IsNullOrEmpty(page) ? string.Empty : "#" + page;
            string url = null;
            // Only registered users request a one-time link. Other errors keep url null and fall
            // back to home.
            if (IsRegistered)
            {
                UiThread.Ensure();
                try
                {
                    using (var client = Client())
                    {
                        url = await client.PortalLinkAsync();
                    }
                }
                catch (ApiException e) when (e.TokenRejected)
                {
                    // A rejected token ends here without opening the browser.
                    TokenRejected(true);
                    return;
                }
                catch (Exception e) { Log("Einmal-Link ins Portal nicht möglich: " + e.Message); }
            }
            try
            {
                // Der Link kommt vom Server; geöffnet wird er nur, wenn er auf den registrierten Server zeigt.
                Uri ticket, server;
                // The link is used only when it is absolute and matches the server's scheme and
                // host, with the host compared case-insensitively. A null url, a different scheme
                // or a different host falls back to home; the port is not compared.
                var link = Uri.TryCreate(url, UriKind.Absolute, out ticket)
                    && Uri.TryCreate(home, UriKind.Absolute, out server)
                    && ticket.Scheme == server.Scheme
                    && string.Equals(ticket.Host, server.Host, StringComparison.OrdinalIgnoreCase);
                // Process.Start hands the address to the shell. A start failure shows a warning
                // that includes the home address.
                Process.Start((link ? url : home) + anchor);
            }
            catch (Exception e)
            {
                Log("Browser nicht startbar: " + e.Message);
                Ui.Warn("Der Browser konnte nicht geöffnet werden. Das Kundenportal finden Sie unter " + home);
            }
        }

        // Fenster
        // --------------------------------------------------------------

        /// <summary>Einstellungen: Registrierung, Abmelden, Protokoll, Add-in-Update.</summary>
        public void ShowSettings()
        {
            // Follows the same single-window pattern as the other Show methods; the settings
            // window receives the controller itself.
            if (_settingsForm != null && !_settingsForm.IsDisposed)
            {
                if (_settingsForm.WindowState == FormWindowState.Minimized) _settingsForm.WindowState = FormWindowState.Normal;
                _settingsForm.Activate();
                return;
            }
            _settingsForm = new SettingsForm(this);
            _settingsForm.FormClosed += (s, e) => _settingsForm = null;
            _settingsForm.Show(OutlookWindow.Owner());
        }

        public void OpenLog()
        {
            // Fehlt die Datei noch, legt ein erster Eintrag sie an, damit Notepad etwas öffnen kann.
            var path = Path.Combine(_directory, "log.txt");
            // Writing a first entry creates the log file if it is missing, so the editor has a
            // file to open.
            if (!File.Exists(path)) Log("Protokoll geöffnet");
            // The path is quoted so that a directory with spaces stays a single argument.
            Process.Start("notepad.exe", "\"" + path + "\"");
        }

        // Einstellungen
        // --------------------------------------------------------------

        public void SaveSettings()
        {
            try
            {
                // Save failures are only logged, so callers such as Dispose and ClearRegistration
                // carry on.
                Settings.Save(_directory);
            }
            catch (Exception e)
            {
                Log("Einstellungen nicht speicherbar: " + e.Message);
            }
        }

        // Protokoll
        // --------------------------------------------------------------

        public void Log(string message) => global::EvlaRio.Core.Log.Write(_directory, message);

        /// <summary>
        /// Raised synchronously on the calling thread; with no subscribers, nothing happens.
        /// </summary>
        private void Changed() => StateChanged?.Invoke(this, EventArgs.Empty);

        // Updater
        // --------------------------------------------------------------

        public bool UpdateLoaded { get; private set; }

        /// <summary>Neueste Version, wenn nicht geladen.</summary>
        public Version UpdateAvailable { get; private set; }

        /// <summary>Die im Add-in einkompilierte Versionsnummer (AssemblyMetadata „AddinVersion“).</summary>
        public static string RunningVersion
        {
            get
            {
                // Reads the AssemblyMetadata attributes of this assembly and takes the one keyed
                // AddinVersion.
                var attributes = typeof(AddinController).Assembly.GetCustomAttributes(typeof(System.Reflection.AssemblyMetadataAttribute), false);
                var metadata = attributes.Cast<System.Reflection.AssemblyMetadataAttribute>().FirstOrDefault(x => x.Key == "AddinVersion");
                // Missing or empty metadata yields the fixed text (Entwicklung).
                return metadata != null && !string.IsNullOrEmpty(metadata.Value) ? metadata.Value : "(Entwicklung)";
            }
        }

        /// <summary>Caption of the update button.</summary>
        public string UpdateButtonText
        {
            get
            {
                // Covers three states: a loaded update needing a restart, a known newer version,
                // or neither, which offers a manual check.
                if (UpdateLoaded) return "Update geladen – Outlook neu starten";
                return UpdateAvailable != null ? "Update " + UpdateAvailable + " installieren" : "Nach Update suchen";
            }
        }

        /// <summary>Updates automatisch laden oder nur auf Anfrage.</summary>
        public void SetUpdatesAutomatic(bool automatic)
        {
            Settings.UpdatesAutomatic = automatic;
            SaveSettings();
            Log("Add-in: Updates " + (automatic ? "automatisch" : "nur auf Anfrage"));
            Changed();
            // Turning automatic updates on starts a check at once without awaiting it; turning
            // them off only saves.
            if (automatic) CheckForUpdateAsync();
        }

        private async Task CheckForUpdateAsync()
        {
            // No check runs once an update is loaded or while a load is running.
            if (UpdateLoaded || _updateRunning) return;
            try
            {
                // In automatic mode the update is loaded directly, and a notice follows only if it
                // was staged. UpdateAvailable is not set on this path.
                if (Settings.UpdatesAutomatic)
                {
                    if (await LoadUpdateAsync()) NotifyLoaded();
                    return;
                }
                var version = await AddinUpdater.AvailableAsync(Settings.ServerUrl);
                if (version == null) return;
                // UpdateAvailable and StateChanged change only when the server reports a different
                // version.
                if (!Equals(UpdateAvailable, version))
                {
                    UpdateAvailable = version;
                    Changed();
                }
                // The notice appears once per version, so a six-hourly check that sees the same
                // version stays silent.
                if (Equals(_updateNoticed, version)) return;
                _updateNoticed = version;
                Log("Add-in: Version " + version + " verfügbar (läuft: " + RunningVersion + ")");
                NoticeForm.Notify("Neue Version von EvlaRio",
                    "Version " + version + " ist verfügbar. Installieren unter „EvlaRio“ → „Einstellungen“.");
            }
            catch (Exception e) { Log("Add-in: Prüfung auf neue Version fehlgeschlagen: " + e.Message); }
        }

        /// <summary>„Update installieren“ auf Knopfdruck.</summary>
        public async Task InstallUpdateAsync()
        {
            // An already loaded update repeats the notice instead of loading again.
            if (UpdateLoaded) { NotifyLoaded(); return; }
            if (_updateRunning) return;
            try
            {
                if (await LoadUpdateAsync()) { NotifyLoaded(); return; }
                // When nothing was loaded, a null InstalledVersion means no setup installation
                // exists; otherwise the add-in is reported as up to date.
                if (AddinUpdater.InstalledVersion() == null)
                {
                    Ui.Info("Dieses Add-in wurde nicht mit dem Setup installiert. Updates bitte über das Setup aus dem Kundenportal.");
                    return;
                }
                Ui.Info("EvlaRio ist auf dem neuesten Stand (Version " + RunningVersion + ").");
            }
            catch (Exception e)
            {
                Log("Add-in: Update fehlgeschlagen: " + e.Message);
                Ui.Warn("Das Update konnte nicht geladen werden: " + e.Message + "\n\nBitte später noch einmal versuchen.");
            }
        }

        /// <summary>
        /// When InstalledVersion is null, the version is left out of the notice.
        /// </summary>
        private static void NotifyLoaded() => NoticeForm.Notify("Update installiert",
            "EvlaRio " + (AddinUpdater.InstalledVersion()?.ToString() ?? string.Empty) + " wird beim nächsten Start von Outlook aktiv.");

        /// <summary>Update laden; nur einer zur Zeit.</summary>
        private async Task<bool> LoadUpdateAsync()
        {
            // The flag is cleared in finally, so a throwing CheckAsync does not block later
            // checks.
            _updateRunning = true;
            try
            {
                var result = await AddinUpdater.CheckAsync(Settings.ServerUrl);
                // A null result means nothing was loaded.
                if (result == null) return false;
                Log(result);
                // Success is recognized only by the result text ending with this exact sentence,
                // compared ordinally. Any other text is logged but counts as not loaded.
                UpdateLoaded = result.EndsWith("aktiv nach dem nächsten Start von Outlook.", StringComparison.Ordinal);
                // A loaded update clears UpdateAvailable, so UpdateButtonText switches to the
                // restart text.
                if (UpdateLoaded) UpdateAvailable = null;
                Changed();
                return UpdateLoaded;
            }
            finally { _updateRunning = false; }
        }

        public void Dispose()
        {
            // The timers are stopped first so that no tick starts work while the helpers below are
            // disposed. The null checks cover Dispose before Start and failed constructions.
            _updateTimer?.Stop();
            _updateTimer?.Dispose();
            _vacationTimer?.Stop();
            _vacationTimer?.Dispose();
            _syncTimer?.Stop();
            _syncTimer?.Dispose();
            _groupSender?.Dispose();
            _groupTrash?.Dispose();
            _phishing?.Dispose();
            _sendGuard?.Dispose();
            _cloudEditor?.Dispose();
            // The settings are saved last, and a failure is only logged.
            SaveSettings();
        }
    }
}
