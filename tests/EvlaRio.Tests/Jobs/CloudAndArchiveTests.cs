using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using EvlaRio.Core.Api;
using EvlaRio.Outlook;
using Microsoft.Office.Interop.Outlook;
using OutlookStandIn;
using Xunit;

namespace EvlaRio.Tests.Jobs
{
    public class CloudAndArchiveTests
    {
        [Fact]
        public void SaveToCloudPutsTheAttachmentIntoMyFiles()
        {
            Desk.Run(() =>
            {
                using (var stage = new Stage())
                {
                    Sync(stage);
                    var mail = (OutlookMail)stage.Folder("Posteingang").Contents.First(i => i.Subject == "Protokoll der Teamsitzung");
                    Desk.OnNextForm(form => Desk.Click(form, "Speichern"));
                    stage.Click("SaveToCloud", new AttachmentList(mail.Attachments.Cast<Attachment>()));
                    Desk.Until(() => stage.Log.Contains("Firmen-Cloud: 1 Anhang/Anhänge gespeichert"), "gespeichert");

                    using (var anna = stage.Portal.As())
                        Assert.Contains(anna.CloudListAsync("meine", 0).Result.Items, e => e.Name == "Protokoll.txt" && e.Size == mail.Attachments[1].Size);
                }
            });
        }

        [Fact]
        public void LargeAttachmentIsSentAsCloudLink()
        {
            Desk.Run(() =>
            {
                using (var stage = new Stage())
                {
                    Sync(stage);
                    var file = Path.Combine(Stage.NewFolder("anhang"), "Baupläne.pdf");
                    File.WriteAllBytes(file, new byte[11 * 1024 * 1024]);
                    var mail = (MailItem)stage.App.CreateItem(OlItemType.olMailItem);
                    mail.To = "kunde@extern.example";
                    mail.Subject = "Pläne";
                    mail.Body = "Anbei die Pläne.";
                    mail.Attachments.Add(file);
                    Desk.OnNextForm(form => Desk.Click(form, "Als Link senden"));
                    Assert.Throws<COMException>(() => mail.Send());

                    var sent = Path.Combine(stage.Portal.Data, "sent");
                    Desk.Until(() => Directory.Exists(sent) && Directory.GetFiles(sent).Any(), "Mail beim Mailserver");
                    var eml = File.ReadAllText(Directory.GetFiles(sent).Single());
                    Assert.DoesNotContain("multipart", eml);
                    var html = Encoding.UTF8.GetString(Convert.FromBase64String(eml.Substring(eml.IndexOf("\r\n\r\n") + 4)));
                    var link = Regex.Match(html, "<a href=\"(" + Regex.Escape(stage.Portal.Url) + "/s/\\w+)\">Baupl&#228;ne.pdf</a>");
                    Assert.True(link.Success, html);
                    Assert.Equal(11 * 1024 * 1024, new WebClient().DownloadData(link.Groups[1].Value).Length);
                }
            });
        }

        [Fact]
        public void InsertLinksPutsTheShareLinkIntoTheMail()
        {
            Desk.Run(() =>
            {
                using (var stage = new Stage())
                {
                    var mail = (MailItem)stage.App.CreateItem(OlItemType.olMailItem);
                    var inspector = stage.App.Open(mail);
                    Desk.OnNextForm(form =>
                    {
                        var list = Desk.All<ListView>(form).Single();
                        Desk.Until(() => list.Items.Count > 0, "Dateien geladen");
                        list.Items.Cast<ListViewItem>().First(i => i.Text == "Notizen.txt").Selected = true;
                        Desk.Click(form, "Als Link einfügen");
                    });
                    stage.Click("InsertLinks", inspector);

                    var link = Regex.Match(mail.HTMLBody, "<a href=\"(" + Regex.Escape(stage.Portal.Url) + "/s/\\w+)\">Notizen.txt</a>");
                    Assert.True(link.Success, mail.HTMLBody);
                    Assert.Equal(File.ReadAllText(Path.Combine(Stage.Root, "stubs", "Server", "seed", "cloud", "203")), new WebClient().DownloadString(link.Groups[1].Value));
                }
            });
        }

        [Fact]
        public void CloudBrowserOpensAFolderAndCreatesANewOne()
        {
            Desk.Run(() =>
            {
                using (var stage = new Stage())
                {
                    stage.Click("Cloud");
                    var form = Desk.Open<CloudBrowserForm>();
                    var list = Desk.All<ListView>(form).Single();
                    Desk.Until(() => list.Items.Count > 0, "Dateien geladen");
                    OpenFolder(list, "Projekte");
                    Desk.Until(() => list.Items.Cast<ListViewItem>().Any(i => i.Text == "Angebot.docx"), "Ordner Projekte offen");

                    Desk.OnNextForm(dialog =>
                    {
                        Desk.All<TextBox>(dialog).Single().Text = "Entwürfe 2027";
                        Desk.Click(dialog, "Anlegen");
                    });
                    Desk.Click(form, "Neuer Ordner");
                    Desk.Until(() => list.Items.Cast<ListViewItem>().Any(i => i.Text == "Entwürfe 2027"), "Ordner angelegt");

                    using (var anna = stage.Portal.As())
                        Assert.Contains(anna.CloudListAsync("meine", 101).Result.Items, e => e.Name == "Entwürfe 2027" && e.IsFolder);
                }
            });
        }

        [Fact]
        public void CopyKeptAfterAFailedSaveSurvivesEditingAgain()
        {
            Desk.Run(() =>
            {
                using (var stage = new Stage())
                {
                    stage.Click("Cloud");
                    var form = Desk.Open<CloudBrowserForm>();
                    var list = Desk.All<ListView>(form).Single();
                    // Mono hands no document to a program, so each edit ends in the add-in's message that it could not open it.
                    var opened = 0;
                    Action edit = () =>
                    {
                        var mine = Desk.Find<Button>(form, "Meine Dateien");
                        Desk.Until(() => mine.Enabled, "Fenster frei");
                        mine.PerformClick();
                        Desk.Until(() => mine.Enabled && list.Items.Cast<ListViewItem>().Any(i => i.Text == "Projekte"), "Dateien geladen");
                        OpenFolder(list, "Projekte");
                        Desk.Until(() => list.Items.Cast<ListViewItem>().Any(i => i.Text.StartsWith("Angebot.docx")), "Ordner Projekte offen");
                        foreach (ListViewItem item in list.Items) item.Selected = item.Text.StartsWith("Angebot.docx");
                        Desk.OnNextForm(box => { opened++; box.Close(); });
                        Desk.Click(form, "Bearbeiten");
                    };
                    edit();
                    Desk.Until(() => opened == 1, "zum Bearbeiten geholt");
                    var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EvlaRio", "Bearbeiten");
                    var copy = Directory.GetFiles(root, "Angebot.docx", SearchOption.AllDirectories).Single();
                    File.AppendAllText(copy, "Änderung");
                    var changed = File.ReadAllBytes(copy);

                    // Signed out before the change is up: it cannot be saved and stays here.
                    string failed = null;
                    Desk.OnNextForm(box => box.DialogResult = DialogResult.Yes);
                    stage.Controller.SignOut();
                    Desk.Until(() => !stage.Controller.IsRegistered, "abgemeldet");
                    Desk.OnNextForm(box => { failed = Desk.MessageText(box); box.Close(); });
                    Desk.Until(() => failed != null, "nicht gespeichert", 30);
                    Assert.Contains("geht nicht verloren:\n" + copy, failed);

                    using (var client = new ApiClient(stage.Portal.Url))
                        stage.Controller.Settings.SetToken(new DpapiProtector(), client.RegisterAsync(Portal.Anna, Portal.AnnaPassword, "Test").Result.Token);
                    edit();
                    Desk.Until(() => opened == 2, "wieder zum Bearbeiten geholt");
                    Assert.Equal(changed, File.ReadAllBytes(copy));
                }
            });
        }

        [Fact]
        public void ArchiveFindsAMailAndRestoresIt()
        {
            Desk.Run(() =>
            {
                using (var stage = new Stage())
                {
                    stage.Click("Archive");
                    var form = Desk.Open<ArchiveForm>();
                    var list = Desk.All<ListView>(form).Single();
                    var search = Desk.Find<Button>(form, "Suchen");
                    Desk.Until(() => search.Enabled && list.Items.Count > 0, "Archiv geladen");

                    Desk.All<TextBox>(form).First(t => !t.ReadOnly).Text = "2026-117";
                    search.PerformClick();
                    Desk.Until(() => search.Enabled && list.Items.Count > 0, "gesucht");
                    Assert.Equal("Angebot 2026-117", Assert.Single(list.Items.Cast<ListViewItem>()).SubItems[2].Text);

                    list.Items[0].Checked = true;
                    Desk.Click(form, "Wiederherstellen");
                    var root = (OutlookFolder)stage.App.Session.Mailbox.GetRootFolder();
                    Desk.Until(() => root.Children.Any(f => f.Name == "Aus dem GoBD-Archiv" && f.Contents.Single().Subject == "Angebot 2026-117"), "wiederhergestellt");
                }
            });
        }

        /// <summary>What the sync timer calls; it loads the cloud's rules.</summary>
        private static void Sync(Stage stage)
        {
            Desk.Wait(stage.Controller.SyncAsync(false));
        }

        /// <summary>A double click on the folder alone, as the list raises it.</summary>
        private static void OpenFolder(ListView list, string name)
        {
            foreach (ListViewItem item in list.Items) item.Selected = item.Text == name;
            typeof(Control).GetMethod("OnDoubleClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(list, new object[] { EventArgs.Empty });
        }
    }
}
