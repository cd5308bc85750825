using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using EvlaRio.Core.Api;
using EvlaRio.Core.Settings;
using EvlaRio.Outlook;
using Newtonsoft.Json.Linq;
using Xunit;

namespace EvlaRio.Tests.Jobs
{
    public class AccountTests
    {
        [Fact]
        public void SettingsShowAccountAndQuotaAndStoreTheUndoSeconds()
        {
            Desk.Run(() =>
            {
                // Ben has booked „senden“; the undo choice shows once the timer has fetched the modules.
                using (var stage = new Stage(Portal.Ben, Portal.BenPassword))
                {
                    Desk.Wait(stage.Controller.RefreshVacationAsync());
                    stage.Click("Settings");
                    var form = Desk.Open<SettingsForm>();
                    Desk.Until(() => Desk.All<Label>(form).Any(l => l.Visible && l.Text == "Speicherplatz: 0 KB von 2,0 GB belegt (0 %)"), "Speicherplatz");
                    Assert.Contains(Desk.All<Label>(form), l => l.Text == Portal.Ben);

                    Desk.All<ComboBox>(form).Single().SelectedItem = "30 Sekunden";
                    Assert.Equal(30, AddinSettings.Load(stage.Settings).UndoSeconds);
                }
            });
        }

        [Fact]
        public void SignOutRevokesTheKeyAndForgetsIt()
        {
            Desk.Run(() =>
            {
                using (var stage = new Stage())
                {
                    var token = AddinSettings.Load(stage.Settings).Token(new DpapiProtector());
                    stage.Click("Settings");
                    var form = Desk.Open<SettingsForm>();
                    Desk.OnNextForm(box => box.DialogResult = DialogResult.Yes);
                    Desk.Click(form, "Abmelden");
                    Desk.Until(() => !stage.Controller.IsRegistered, "abgemeldet");

                    Assert.False(AddinSettings.Load(stage.Settings).HasToken);
                    using (var old = new ApiClient(stage.Portal.Url, token))
                        Assert.True(Assert.Throws<ApiException>(() => old.MeAsync().GetAwaiter().GetResult()).TokenRejected);
                }
            });
        }

        [Fact]
        public void RejectedKeyClearsTheRegistrationAndAsksToRegisterAgain()
        {
            Desk.Run(() =>
            {
                using (var stage = new Stage())
                {
                    // The key is removed in the customer portal.
                    using (var client = new ApiClient(stage.Portal.Url, AddinSettings.Load(stage.Settings).Token(new DpapiProtector())))
                        client.LogoutAsync().GetAwaiter().GetResult();

                    Desk.Wait(stage.Controller.RefreshVacationAsync());
                    Assert.False(AddinSettings.Load(stage.Settings).HasToken);
                    Assert.Contains(Desk.All<Label>(Desk.Open<NoticeForm>()), l => l.Text == "Bitte erneut registrieren");
                }
            });
        }

        [Fact]
        public void PortalFetchesAOneTimeLink()
        {
            Desk.Run(() =>
            {
                using (var stage = new Stage())
                {
                    string said = null;
                    Desk.OnNextForm(box => { said = Desk.MessageText(box); box.Close(); });
                    stage.Click("Portal");
                    Desk.Until(() => said != null, "Hinweis");

                    var ticket = stage.Portal.State["tickets"].Single();
                    Assert.Equal(Portal.Anna, (string)ticket["email"]);
                    Assert.False((bool)ticket["revoked"]);
                    // Mono cannot hand a link to the browser; the add-in then names the portal.
                    Assert.Equal("Der Browser konnte nicht geöffnet werden. Das Kundenportal finden Sie unter " + stage.Portal.Url + "/", said);
                }
            });
        }

        [Fact]
        public void OpenLogHandsTheLogToNotepad()
        {
            var bin = Stage.NewFolder("bin");
            var opened = Path.Combine(bin, "opened.txt");
            File.WriteAllText(Path.Combine(bin, "notepad.exe"), "#!/bin/sh\necho \"$1\" > \"" + opened + "\"\n");
            Process.Start("chmod", "+x \"" + Path.Combine(bin, "notepad.exe") + "\"").WaitForExit();
            var path = Environment.GetEnvironmentVariable("PATH");
            Environment.SetEnvironmentVariable("PATH", bin + Path.PathSeparator + path);
            try
            {
                Desk.Run(() =>
                {
                    using (var stage = new Stage())
                    {
                        stage.Controller.OpenLog();
                        Desk.Until(() => File.Exists(opened), "Notepad gestartet");
                        Assert.Equal(Path.Combine(stage.Settings, "log.txt"), File.ReadAllText(opened).TrimEnd('\n'));
                    }
                });
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", path);
            }
        }

        [Fact]
        public void UpdateLoadsTheNewVersionIntoTheInstallFolder()
        {
            Desk.Run(() =>
            {
                using (var stage = new Stage())
                {
                    // Installed by the setup (Outlook's stand-in plays its part): version 1.0.0.0; the portal publishes 1.0.1.0.
                    var manifest = Path.Combine(AddinUpdater.InstallDirectory, "EvlaRio.Outlook.vsto");
                    Assert.Equal(new Version(1, 0, 0, 0), Core.Update.AddinUpdate.ManifestVersion(File.ReadAllText(manifest)));

                    stage.Click("Settings");
                    var form = Desk.Open<SettingsForm>();
                    Desk.Click(form, "Nach Update suchen");
                    Desk.Until(() => Desk.All<Button>(form).Any(b => b.Text == "Update geladen – Outlook neu starten"), "Update geladen");

                    Assert.Equal(new Version(1, 0, 1, 0), Core.Update.AddinUpdate.ManifestVersion(File.ReadAllText(manifest)));
                    Assert.True(File.Exists(Path.Combine(AddinUpdater.InstallDirectory, "Application Files", "EvlaRio.Outlook_1_0_1_0", "EvlaRio.Outlook.dll.manifest")));
                    Assert.Contains(Desk.All<Label>(Desk.Open<NoticeForm>()), l => l.Text == "Update installiert");
                }
            });
        }

        [Fact]
        public void ModuleNotBookedIsRefused()
        {
            Desk.Run(() =>
            {
                using (var stage = new Stage(Portal.Ben, Portal.BenPassword))
                {
                    Desk.Wait(stage.Controller.RefreshVacationAsync());
                    string said = null;
                    Desk.OnNextForm(box => { said = Desk.MessageText(box); box.Close(); });
                    stage.Click("Archive");

                    Assert.Equal("„GoBD-Archiv“ ist für Ihre Firma nicht freigeschaltet. Bitte wenden Sie sich an GALVAVO.", said);
                    Assert.Empty(Application.OpenForms.OfType<ArchiveForm>());
                }
            });
        }

    }
}
