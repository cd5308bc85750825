using System;
using System.IO;
using System.Text;
using EvlaRio.Core.Signature;
using Microsoft.Office.Interop.Outlook;
using Microsoft.Win32;
using Exception = System.Exception;

namespace EvlaRio.Outlook
{
    /// <summary>
    /// Keeps Outlook's own signature in step with the one that is set up for the account in evlario, so a
    /// new mail -- and a new reply or forward -- comes with it like any other Outlook signature.
    ///
    /// Outlook keeps its signatures as files in %AppData%\Microsoft\Signatures\. Which signature a new mail
    /// gets is stored per account:
    /// HKCU\Software\Microsoft\Office\16.0\Outlook\Profiles\&lt;profile&gt;\9375CFF0413111d3B88A00104B2A6676\
    /// &lt;account&gt; values "Email", "New Signature" and "Reply-Forward Signature" (REG_BINARY, UTF-16 with
    /// a 00 terminator).
    ///
    /// Refreshing is cheap when nothing changed: the version stamp is compared first and the files are only
    /// written when it moved.
    /// </summary>
    internal sealed class SignatureSync
    {
        private const string OfficeKey = @"Software\Microsoft\Office\16.0";
        private const string AccountsKey = @"9375CFF0413111d3B88A00104B2A6676";

        private readonly Application _app;
        private readonly Action<string> _log;

        public SignatureSync(Application app, Action<string> log)
        {
            _app = app;
            _log = log;
        }

        /// <summary>
        /// Writes the signature into Outlook and makes it the default for <paramref name="email"/>.
        /// Returns whether anything was written (false when the version stamp already matches).
        /// </summary>
        public bool Apply(Core.Api.SignatureInfo info, string email)
        {
            // Without HTML there is nothing to write; the registry defaults are then left as they
            // are and false is returned.
            if (info == null || !info.Available || string.IsNullOrWhiteSpace(info.Html)) return false;

            var name = SignatureFiles.SafeName(info.Name);
            var folder = SignaturesFolder();

            var changed = WriteFiles(info, name, folder);
            // SetDefault stands before the || so it always runs, even when the files were already
            // current and changed is true.
            return SetDefault(name, email) || changed;
        }

        /// <summary>
        /// Outlook's own folder -- the name it keeps in the registry, under %AppData%\Microsoft.
        /// </summary>
        private static string SignaturesFolder()
        {
            var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            string asked = null;
            try
            {
                using (var general = Registry.CurrentUser.OpenSubKey(OfficeKey + @"\Common\General"))
                {
                    asked = general?.GetValue("Signatures") as string;
                }
            }
            catch (Exception) { }

            // Only a bare folder name from the registry is used; a value with separators or other
            // invalid file name characters falls back to the known names below.
            if (!string.IsNullOrWhiteSpace(asked) && asked.IndexOfAny(Path.GetInvalidFileNameChars()) < 0)
            {
                return Path.Combine(appData, "Microsoft", asked);
            }

            // Take whichever of the known names is there and fall back on English.
            var german = Path.Combine(appData, "Microsoft", "Signaturen");
            return Directory.Exists(german) ? german : Path.Combine(appData, "Microsoft", "Signatures");
        }

        private bool WriteFiles(Core.Api.SignatureInfo info, string name, string folder)
        {
            var html = Path.Combine(folder, name + ".htm");
            var version = Path.Combine(folder, name + ".ido");
            // The stamp is compared after trimming, and a null Version counts as empty on both
            // sides, so such a signature is written once and then left alone.
            if (File.Exists(html) && File.Exists(version) &&
                File.ReadAllText(version).Trim() == (info.Version ?? "")) return false;

            Directory.CreateDirectory(folder);
            var filesFolder = Path.Combine(folder, SignatureFiles.FilesFolder(name));
            Directory.CreateDirectory(filesFolder);
            // Old files are cleared so a logo that was renamed or dropped does not linger next to
            // the new one.
            foreach (var stale in Directory.GetFiles(filesFolder)) File.Delete(stale);

            if (!string.IsNullOrEmpty(info.Logo))
                File.WriteAllBytes(Path.Combine(filesFolder, SignatureFiles.LogoName(info)),
                                   Convert.FromBase64String(info.Logo));

            // UTF-8 with a byte order mark.
            File.WriteAllText(html, SignatureFiles.Html(info), new UTF8Encoding(true));
            // Outlook keeps the plain text version among the files as well.
            File.WriteAllText(Path.Combine(folder, name + ".txt"), info.Text ?? "", Encoding.Unicode);
            // The stamp last, so a half-written signature is not taken for the whole thing next time.
            File.WriteAllText(version, info.Version ?? "");
            _log($"Signatur „{name}“ geschrieben nach {folder}");
            return true;
        }

        /// <summary>Matching accounts by address; a mailbox can only send "from" its own address anyway.</summary>
        private bool SetDefault(string name, string email)
        {
            string profile;
            // If the session cannot give a profile, no account can be matched, so nothing is
            // changed.
            try { profile = _app.Session.CurrentProfileName; }
            catch (Exception) { return false; }

            var changed = false;
            var any = false;

            // Opened writable to set the defaults.
            using (var profiles = Registry.CurrentUser.OpenSubKey($@"{OfficeKey}\Outlook\Profiles\{profile}\{AccountsKey}",
                                                                  true))
            {
                if (profiles == null)
                {
                    _log($"Signatur: Konten des Outlook-Profils „{profile}“ nicht gefunden");
                    return false;
                }

                foreach (var index in profiles.GetSubKeyNames())
                {
                    using (var account = profiles.OpenSubKey(index, true))
                    {
                        if (account == null) continue;
                        // "Email" is preferred; "Account Name" is used only when there is no
                        // "Email" value.
                        if (!string.Equals((Read(account, "Email") ?? Read(account, "Account Name"))?.Trim(),
                                           email, StringComparison.OrdinalIgnoreCase)) continue;
                        any = true;

                        foreach (var key in new[] { "New Signature", "Reply-Forward Signature" })
                        {
                            // Values that already hold the name are skipped, so a repeated call
                            // reports no change.
                            if (Read(account, key) == name) continue;
                            // UTF-16 plus a 00 terminator, e.g. "Firma" becomes 12 bytes (5
                            // characters at 2 bytes each, plus 2 for the terminator).
                            account.SetValue(key, Encoding.Unicode.GetBytes(name + "\0"), RegistryValueKind.Binary);
                            changed = true;
                        }
                    }
                }
            }

            if (!any) _log($"Signatur: kein Outlook-Konto mit der Adresse {email}");
            else if (changed) _log($"Signatur „{name}“ als Standard für {email} eingetragen (wirkt nach dem nächsten Outlook-Start)");
            return changed;
        }

        /// <summary>String values that Outlook stored the way it likes them (with or without the 00 terminator).</summary>
        private static string Read(RegistryKey key, string name)
        {
            var value = key.GetValue(name);
            if (value is string text) return text.TrimEnd('\0');
            // Fewer than two bytes cannot hold one UTF-16 character and are read as null.
            if (value is byte[] bytes && bytes.Length >= 2) return Encoding.Unicode.GetString(bytes).TrimEnd('\0');
            return null;
        }
    }
}
