using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using EvlaRio.Core.Api;
using EvlaRio.Outlook;
using Microsoft.Office.Interop.Outlook;
using Newtonsoft.Json.Linq;
using OutlookStandIn;
using Xunit;

namespace EvlaRio.Tests.Jobs
{
    public class MailTests
    {
        private const string Group = @"Shared\info@firma-beispiel.de\";

        [Fact]
        public void SuspiciousMailShowsTheRedBarAndIsReported()
        {
            Desk.Run(() =>
            {
                using (var stage = new Stage())
                {
                    Desk.Wait(stage.Controller.SyncAsync(false));
                    var mail = Mail(stage.Folder("Posteingang"), "Dringend: Passwort läuft heute ab");
                    stage.App.Explorer.Select(mail);
                    var pane = ((TaskPanes)Globals.ThisAddIn.CustomTaskPanes).Of(stage.App.Explorer).Single();
                    Assert.True(pane.Visible);
                    Assert.Contains(Desk.All<Label>(pane.Control), l => l.Text == "⚠ Vorsicht, möglicherweise Phishing:");

                    Desk.OnNextForm(confirm => confirm.DialogResult = DialogResult.Yes);
                    Desk.Click(pane.Control, "Als Phishing melden");
                    Desk.Until(() => stage.Folder("Junk-E-Mail").Contents.Contains(mail), "nach Junk-E-Mail verschoben");
                    var report = stage.Portal.State["reports"].Single();
                    Assert.Equal("service@firma-beispie1.de", (string)report["sender"]);
                    Assert.Equal(Portal.Anna, (string)report["by"]);
                }
            });
        }

        [Fact]
        public void ReplyInTheGroupMailboxGoesOutAsTheGroup()
        {
            Desk.Run(() =>
            {
                using (var stage = new Stage())
                {
                    ShowGroup(stage);
                    var inbox = stage.Folder(Group + "Posteingang");
                    stage.App.Explorer.CurrentFolder = inbox;
                    var mail = Mail(inbox, "Liefertermin Bestellung 4711");
                    stage.App.Explorer.Select(mail);
                    var reply = mail.Reply();
                    Assert.Equal("info@firma-beispiel.de", reply.SentOnBehalfOfName);

                    reply.Send();
                    var sent = JObject.Parse(File.ReadAllLines(Path.Combine(stage.Portal.Data, "sent.log")).Single());
                    Assert.Equal("AW: Liefertermin Bestellung 4711", (string)sent["subject"]);
                    var eml = File.ReadAllText(Path.Combine(stage.Portal.Data, (string)sent["file"]));
                    Assert.Matches(new Regex("^From: info@firma-beispiel.de\r$", RegexOptions.Multiline), eml);
                }
            });
        }

        [Fact]
        public void DeletedInTheGroupMailboxLandsInItsTrash()
        {
            Desk.Run(() =>
            {
                using (var stage = new Stage())
                {
                    ShowGroup(stage);
                    var inbox = stage.Folder(Group + "Posteingang");
                    stage.App.Explorer.CurrentFolder = inbox;
                    Mail(inbox, "Liefertermin Bestellung 4711").Delete();

                    Assert.Empty(inbox.Contents);
                    Assert.Contains(stage.Folder(Group + "Gelöschte Elemente").Contents, i => i.Subject == "Liefertermin Bestellung 4711");
                    Assert.Empty(stage.Folder("Gelöschte Elemente").Contents);
                }
            });
        }

        [Fact]
        public void UndoSendFetchesTheHeldMailBack()
        {
            Desk.Run(() =>
            {
                using (var stage = new Stage(Portal.Ben, Portal.BenPassword))
                {
                    Desk.Wait(stage.Controller.RefreshVacationAsync());
                    var mail = (MailItem)stage.App.CreateItem(OlItemType.olMailItem);
                    mail.To = "kunde@example.org";
                    mail.Subject = "Angebot 4711";
                    mail.Send();
                    var held = Path.Combine(stage.Portal.Data, "held");
                    Assert.Single(Directory.GetFiles(held));

                    Desk.Click(Desk.Open<UndoSendForm>(), "Rückgängig");
                    Desk.Until(() => stage.App.Inspectors.Count == 1, "Mail wieder offen");
                    Assert.Equal("Angebot 4711", ((MailItem)stage.App.Inspectors[1].CurrentItem).Subject);
                    Assert.Empty(Directory.GetFiles(held));
                    Assert.Empty(stage.Portal.State["scheduled"]);
                    Assert.False(File.Exists(Path.Combine(stage.Portal.Data, "sent.log")));
                }
            });
        }

        [Fact]
        public void SendLaterHandsTheMailToTheServerWithItsTime()
        {
            Desk.Run(() =>
            {
                using (var stage = new Stage())
                {
                    var mail = (MailItem)stage.App.CreateItem(OlItemType.olMailItem);
                    mail.To = "kunde@example.org";
                    mail.Subject = "Angebot 4711";
                    mail.Display();
                    var due = DateTime.Today.AddDays(2).AddHours(9).AddMinutes(30);
                    Desk.OnNextForm(form =>
                    {
                        var pickers = Desk.All<DateTimePicker>(form).ToArray();
                        pickers[0].Value = due.Date;
                        pickers[1].Value = due;
                        Desk.Click(form, "Später senden");
                    });
                    stage.Click("SendLater", stage.App.Inspectors[1]);

                    var held = stage.Portal.State["scheduled"].Single();
                    Assert.Equal(FollowupTimes.ToUnix(due), (long)held["due"]);
                    Assert.Contains("X-IDO-Send-At: " + FollowupTimes.ToUnix(due) + "; id=" + held["id"],
                        File.ReadAllText(Path.Combine(stage.Portal.Data, (string)held["file"])));
                    Assert.False(File.Exists(Path.Combine(stage.Portal.Data, "sent.log")));
                    Assert.Equal("zurückgeholt", stage.Portal.As().CancelScheduledAsync((string)held["id"]).Result.Status);
                }
            });
        }

        [Fact]
        public void FollowupNeedsASelectedMailThenIsSetForIt()
        {
            Desk.Run(() =>
            {
                using (var stage = new Stage())
                {
                    var portal = stage.Portal.As();
                    string told = null;
                    Desk.OnNextForm(box => { told = Desk.MessageText(box); box.Close(); });
                    stage.Click("FollowupTomorrow", tag: "morgen");
                    Assert.Equal("Bitte markieren Sie zuerst eine Mail.", told);
                    Assert.Empty(portal.FollowupsAsync().Result);

                    stage.App.Explorer.Select(Mail(stage.Folder("Posteingang"), "Abstimmung für Donnerstag"));
                    Desk.OnNextForm(notice => notice.Close());   // „Wiedervorlage gesetzt“, or the warning when it failed
                    stage.Click("FollowupTomorrow", tag: "morgen");
                    Desk.Until(() => portal.FollowupsAsync().Result.Count == 1, "Wiedervorlage gesetzt");
                    var followup = portal.FollowupsAsync().Result.Single();
                    Assert.Equal("<kollege-0001@firma-beispiel.de>", followup.MessageId);
                    Assert.Equal(FollowupTimes.ToUnix(DateTime.Today.AddDays(1).AddHours(8)), followup.Due);
                }
            });
        }

        /// <summary>The group mailbox shown on the portal, and Outlook's Send/Receive that brings it in.</summary>
        private static void ShowGroup(Stage stage)
        {
            using (var anna = stage.Portal.As()) anna.SaveSharedAsync(new[] { "info@firma-beispiel.de" }).Wait();
            stage.App.Session.SendAndReceive(false);
        }

        private static OutlookMail Mail(OutlookFolder folder, string subject) =>
            folder.Contents.OfType<OutlookMail>().Single(m => m.Subject == subject);

    }
}
