using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using EvlaRio.Core.Api;
using EvlaRio.Outlook;
using Microsoft.Office.Interop.Outlook;
using Microsoft.Win32;
using OutlookStandIn;
using Xunit;
using Host = OutlookHost.Program;

namespace EvlaRio.Tests.Jobs
{
    public class SyncAndNoticeTests
    {
        /// <summary>
        /// Addresses of a colleague and a group mailbox that the tests expect the portal to know.
        /// </summary>
        private const string Clara = "clara.schmidt@firma-beispiel.de", Info = "info@firma-beispiel.de";

        [Fact]
        public void VacationIsSavedWithForwardingAndShownOnTheRibbon()
        {
            Desk.Run(() =>
            {
                using (var stage = new Stage())
                {
                    stage.Click("Vacation");
                    var form = Desk.Open<OutOfOfficeForm>();
                    var send = Desk.Find<CheckBox>(form, "Abwesenheitsnotiz senden");
                    // Waiting for the box to become enabled makes sure the notice has loaded
                    // before the test edits it.
                    Desk.Until(() => send.Enabled, "Notiz geladen");
                    send.Checked = true;
                    // Unchecking the period box leaves the notice without a start, which the test
                    // checks below as a null From.
                    Desk.Find<CheckBox>(form, "Nur in diesem Zeitraum").Checked = false;
                    Desk.Find<TextBox>(form, "Abwesend").Text = "Urlaub";
                    Desk.All<ComboBox>(form).Single().Text = "Clara Schmidt <" + Clara + ">";
                    // Add moves the typed entry into the forward list; ForwardTo is expected to
                    // hold only the bare address from inside the angle brackets.
                    Desk.Click(form, "Hinzufügen");
                    Desk.Click(form, "Speichern");
                    Desk.Until(() => form.IsDisposed, "Notiz gespeichert");

                    var portal = stage.Portal.As();
                    var saved = portal.VacationAsync().Result;
                    Assert.True(saved.Active);
                    Assert.Equal("Urlaub", saved.Subject);
                    Assert.Null(saved.From);
                    Assert.Equal(new[] { Clara }, saved.ForwardTo);

                    // Im Kundenportal geändert: der Abruf des Zeitgebers bringt den Stand auf das Menüband.
                    var until = DateTime.Today.AddDays(7);
                    // The change is made straight on the portal, not through the form, so the
                    // ribbon can only show it after RefreshVacationAsync fetches the notice again.
                    portal.SaveVacationAsync(new VacationRequest { Active = true, Subject = "Urlaub", Text = "Bin weg.", Until = VacationText.FormatDate(until) }).Wait();
                    Desk.Wait(stage.Controller.RefreshVacationAsync());
                    // An end seven days ahead with no start is active today, so the screentip
                    // reads "An bis" followed by the end date in dd.MM.yyyy form.
                    Assert.Equal("Abwesenheitsnotiz: An bis " + until.ToString("dd.MM.yyyy"),
                                 ((Ribbon)Host.Ribbon).GetScreentip(new RibbonControl("Vacation", stage.App.Explorer)));
                }
            });
        }

        [Fact]
        public void SixthForwardAddressIsRefused()
        {
            Desk.Run(() =>
            {
                using (var stage = new Stage())
                {
                    stage.Click("Vacation");
                    var form = Desk.Open<OutOfOfficeForm>();
                    var save = Desk.Find<Button>(form, "Speichern");
                    Desk.Until(() => save.Enabled, "Notiz geladen");
                    var pick = Desk.All<ComboBox>(form).Single();
                    var add = Desk.Find<Button>(form, "Hinzufügen");
                    // Five additions fill the list; the assertion after the loop checks that Add
                    // is then disabled.
                    foreach (var name in new[] { "a", "b", "c", "d", "e" })
                    {
                        pick.Text = name + "@firma-beispiel.de";
                        add.PerformClick();
                    }
                    Assert.False(add.Enabled);

                    // With Add disabled, a sixth address left in the box is refused on save with
                    // the limit message, and the form stays open.
                    pick.Text = "f@firma-beispiel.de";
                    save.PerformClick();
                    Assert.Contains(Desk.All<Label>(form), l => l.Text == "Höchstens 5 Adressen.");
                    // Clearing the box lets the save go through with the five addresses already
                    // listed.
                    pick.Text = "";
                    save.PerformClick();
                    Desk.Until(() => form.IsDisposed, "Notiz gespeichert");
                    var forwards = stage.Portal.As().VacationAsync().Result.ForwardTo;
                    Assert.Equal(5, forwards.Count);
                    Assert.DoesNotContain("f@firma-beispiel.de", forwards);
                }
            });
        }

        [Fact]
        public void GroupMailboxIsShown()
        {
            Desk.Run(() =>
            {
                using (var stage = new Stage())
                {
                    var root = (OutlookFolder)stage.App.Session.Mailbox.GetRootFolder();
                    Assert.DoesNotContain(root.Children, f => f.Name == "Shared");
                    // The same dialog runs twice, first enabling and then disabling the group
                    // mailbox, so the second pass checks that the folder tree is removed again.
                    foreach (var shown in new[] { true, false })
                    {
                        stage.Click("Shared");
                        var form = Desk.Open<SharedMailboxesForm>();
                        var save = Desk.Find<Button>(form, "Speichern");
                        Desk.Until(() => save.Enabled, "Liste geladen");
                        Desk.Find<CheckBox>(form, "Info-Postfach <" + Info + ">").Checked = shown;
                        save.PerformClick();
                        Desk.Until(() => form.IsDisposed, "Liste gespeichert");
                        Assert.Equal(shown, stage.Portal.As().SharedAsync().Result.Single(m => m.Address == Info).Enabled);
                        // Senden/Empfangen, which the add-in asks for, brings the folder tree in line.
                        if (shown) Assert.Contains(stage.Folder(@"Shared\" + Info + @"\Posteingang").Contents, i => i.Subject == "Liefertermin Bestellung 4711");
                        else Assert.DoesNotContain(root.Children, f => f.Name == "Shared");
                    }
                }
            });
        }

        [Fact]
        public void ColleaguesCalendarIsSubscribedAndSynced()
        {
            Desk.Run(() =>
            {
                using (var stage = new Stage())
                {
                    stage.Click("Calendars");
                    var form = Desk.Open<CalendarsForm>();
                    var save = Desk.Find<Button>(form, "Speichern");
                    Desk.Until(() => save.Enabled, "Kalender geladen");
                    Desk.Find<CheckBox>(form, "Clara Schmidt <" + Clara + "> – Details").Checked = true;
                    save.PerformClick();
                    Desk.Until(() => form.IsDisposed, "Kalender gespeichert");
                    Assert.True(stage.Portal.As().CalendarsAsync().Result.Single(c => c.Owner == Clara).Subscribed);

                    // Waiting for LastSync makes sure a sync has run before the subscribed
                    // calendar is looked for in the data file.
                    Desk.Until(() => stage.Controller.LastSync != null, "Abgleich");
                    Assert.Contains(DataFile(stage, "Clara Schmidt (" + Clara + ")").Contents, i => i.Subject == "Kundentermin Meier GmbH");
                }
            });
        }

        [Fact]
        public void SyncBringsCalendarsAndContactsBothWays()
        {
            Desk.Run(() =>
            {
                using (var stage = new Stage())
                {
                    // A contact is created locally before the sync to check the upload direction
                    // through the portal's contact changes.
                    var paul = (ContactItem)stage.Folder("Kontakte").Items.Add(OlItemType.olContactItem);
                    paul.FirstName = "Paul";
                    paul.LastName = "Neumann";
                    paul.Email1Address = "paul@neumann.example";
                    paul.Save();

                    // The sync is awaited before any assertion, so both directions are complete
                    // when they are checked.
                    Desk.Wait(stage.Controller.SyncAsync(false));

                    Assert.Contains(stage.Folder("Kalender").Contents, i => i.Subject == "Teamrunde");
                    Assert.Contains(stage.Folder("Kontakte").Contents.OfType<ContactItem>(), c => c.FullName == "Martina Meier");
                    // The portal side is read back to confirm that the locally created contact was
                    // uploaded.
                    Assert.Contains(stage.Portal.As().ContactChangesAsync(0).Result.Contacts, c => c.Emails.Contains("paul@neumann.example"));
                    Assert.Contains(DataFile(stage, "Info-Postfach (" + Info + ")").Contents, i => i.Subject == "Messe Hannover (Stand B12)");
                    Assert.Contains(DataFile(stage, "Firmenadressbuch").Contents.OfType<ContactItem>(), c => c.Email1Address == Clara);
                }
            });
        }

        [Fact]
        public void SyncLeavesOutlookAloneWhenNoAccountHasTheAddress()
        {
            Desk.Run(() =>
            {
                using (var stage = new Stage())
                {
                    // The stored address is changed to one no mail account in the profile has, so
                    // the sync must leave the calendar untouched and log the miss.
                    stage.Controller.Settings.Email = "a.berger@firma-beispiel.de";
                    Desk.Wait(stage.Controller.SyncAsync(false));
                    Assert.DoesNotContain(stage.Folder("Kalender").Contents, i => i.Subject == "Teamrunde");
                    Assert.Contains("kein Outlook-Konto für a.berger@firma-beispiel.de gefunden", stage.Log);
                }
            });
        }

        [Fact]
        public void HarmlessSyncLogIsRemovedTheRealOneStays()
        {
            Desk.Run(() =>
            {
                using (var stage = new Stage())
                {
                    // The cleaner runs directly over the sync-problems folder; exactly one message
                    // id is expected to remain there afterwards.
                    new SyncLogCleaner(stage.App, stage.Controller.Log).Run();
                    Assert.Equal(new[] { "<sync-0008@firma-beispiel.de>" },
                                 stage.Folder("Synchronisierungsprobleme").Contents.Cast<OutlookMail>().Select(m => m.MessageId));
                }
            });
        }

        [Fact]
        public void CompanySignatureIsWrittenAndMadeTheDefault()
        {
            Desk.Run(() =>
            {
                using (var stage = new Stage())
                {
                    const string account = @"Software\Microsoft\Office\16.0\Outlook\Profiles\Outlook\9375CFF0413111d3B88A00104B2A6676\00000001";
                    // The default is removed first, so the sync has to write it again; passing
                    // false stops DeleteValue from throwing when the value is already absent.
                    using (var key = Registry.CurrentUser.OpenSubKey(account, true)) key.DeleteValue("New Signature", false);

                    Desk.Wait(stage.Controller.SyncAsync(false));

                    var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft", "Signatures");
                    Assert.Contains("<b>Anna Berger</b>", File.ReadAllText(Path.Combine(folder, "Firma Beispiel.htm")));
                    // The logo must be copied byte for byte from the portal's seed into the
                    // signature's companion folder.
                    Assert.Equal(File.ReadAllBytes(Path.Combine(Stage.Root, "stubs", "Server", "seed", "signature", "logo.png")),
                                 File.ReadAllBytes(Path.Combine(folder, "Firma Beispiel-Dateien", "logo.png")));
                    // Both defaults are expected as binary values holding the signature name in
                    // UTF-16 with a trailing null character.
                    using (var key = Registry.CurrentUser.OpenSubKey(account))
                        foreach (var name in new[] { "New Signature", "Reply-Forward Signature" })
                            Assert.Equal("Firma Beispiel\0", Encoding.Unicode.GetString((byte[])key.GetValue(name)));
                }
            });
        }

        /// <summary>A folder at the top of the add-in's own data file „EvlaRio“.</summary>
        private static OutlookFolder DataFile(Stage stage, string name) =>
            stage.App.Session.Stores.Cast<Store>().Select(s => (OutlookFolder)s.GetRootFolder())
                 .Single(r => r.Name == "EvlaRio").Children.Single(f => f.Name == name);
    }
}
