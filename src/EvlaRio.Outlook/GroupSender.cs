using System;
using System.Text.RegularExpressions;
using Microsoft.Office.Interop.Outlook;

namespace EvlaRio.Outlook {
	/// <summary>
	/// Neue Nachrichten, Antworten und Weiterleitungen in einem Gruppenpostfach gehen ohne eigenes Zutun
	/// unter der Gruppenadresse raus, sofern der Nutzer für die Gruppe senden darf.
	/// 
	/// Ohne das Add-in muss jede Nachricht von Hand auf die Gruppenadresse als Absender gestellt werden.
	/// </summary>
	internal sealed class GroupSender : IDisposable {
		// Gruppenpostfächer erscheinen im Ordnerpfad unter \Shared\<Adresse>.
		private static readonly Regex SharedFolder = new Regex(
			@"\\Shared\\([^\\@\s]+@[^\\\s]+)(?:\\|$)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

		/// <summary>
		/// Die Gruppenadresse aus dem Ordnerpfad, klein geschrieben; null außerhalb eines Gruppenpostfachs.
		/// </summary>
		internal static string GroupOf(string folderPath) {
			if (string.IsNullOrEmpty(folderPath)) return null;
			// Matches the segment right after \Shared\. It needs exactly one @, no backslash or
			// whitespace, and must be followed by a backslash or the end of the path.
			var match = SharedFolder.Match(folderPath);
			return match.Success ? match.Groups[1].Value.ToLowerInvariant() : null;
		}

		private readonly Microsoft.Office.Interop.Outlook.Application _app;
		private readonly Action<string> _log;
		private readonly Func<string, bool> _maySend;
		private readonly Explorer _explorer;
		private readonly Inspectors _inspectors;
		// Antwort und Weiterleitung starten mit der markierten Mail, nicht im Postfach –
		// der Ordner allein kennt die Gruppe also bei beiden nicht.
		private MailItem _selected;
		private string _selectedGroup;

		public GroupSender(Microsoft.Office.Interop.Outlook.Application app, Action<string> log, Func<string, bool> maySend) {
			_app = app;
			_log = log;
			_maySend = maySend;
			_explorer = app.ActiveExplorer();
			_inspectors = app.Inspectors;
			_explorer.SelectionChange += Select;
			_inspectors.NewInspector += OnNewInspector;
			// Run once here so a mail already selected at startup gets its reply and forward
			// handlers.
			Select();
		}

		public void Dispose() {
			// The item events go first, while _selected still refers to the hooked mail.
			Hook(false);
			_explorer.SelectionChange -= Select;
			_inspectors.NewInspector -= OnNewInspector;
		}

		// Antworten und Weiterleiten hängen an der markierten Mail und ziehen mit der Auswahl um.
		private void Select() => Guard(() => {
			// Unhook before OnSelectionChange replaces _selected. Otherwise the previous mail
			// keeps its handlers and would still fire Apply.
			Hook(false);
			OnSelectionChange();
			Hook(true);
		});

		private void Hook(bool on) {
			if (!(_selected is ItemEvents_10_Event events)) return;
			if (on) { events.Reply += OnReply; events.ReplyAll += OnReplyAll; events.Forward += OnForward; }
			else { events.Reply -= OnReply; events.ReplyAll -= OnReplyAll; events.Forward -= OnForward; }
		}

		private void OnSelectionChange() => Guard(() => {
			// A multiple selection, or a selected item that is not a mail, leaves _selected null.
			// Then nothing is hooked and no group is known.
			_selected = _explorer.Selection.Count == 1 ? _explorer.Selection[1] as MailItem : null;
			_selectedGroup = _selected?.Parent is MAPIFolder folder ? GroupOf(folder.FolderPath) : null;
		});

		// Antwort und Weiterleitung erhalten die Gruppe der markierten Mail.
		private void OnReply(object response, ref bool cancel) => Apply(response, _selectedGroup);
		private void OnReplyAll(object response, ref bool cancel) => Apply(response, _selectedGroup);
		private void OnForward(object forward, ref bool cancel) => Apply(forward, _selectedGroup);

		private void OnNewInspector(Inspector inspector) => Guard(() => {
			// Wird auch gefeuert, wenn Outlook einen vorhandenen Entwurf wieder öffnet.
			if (!(inspector.CurrentItem is MailItem mail)) return;
			// Mails that are sent or already saved (they have an EntryID) are left untouched.
			if (mail.Sent || !string.IsNullOrEmpty(mail.EntryID)) return;
			// Antworten und Weiterleitungen haben schon Empfänger oder einen Absender – sie behandelt Apply.
			if (mail.Recipients.Count > 0 || !string.IsNullOrEmpty(mail.SentOnBehalfOfName)) return;
			// Neue Nachricht: die Gruppe ergibt sich aus dem geöffneten Ordner.
			var group = GroupOf(_app.ActiveExplorer()?.CurrentFolder?.FolderPath);
			if (group != null) Apply(mail, group);
		});

		private void Apply(object item, string group) => Guard(() => {
			// Does nothing without a group, without a mail, or when _maySend refuses the group.
			if (group == null || !(item is MailItem mail) || !_maySend(group)) return;
			// Ein schon gesetzter Absender bleibt.
			if (!string.IsNullOrEmpty(mail.SentOnBehalfOfName)) return;
			mail.SentOnBehalfOfName = group;
		});

		private void Guard(System.Action action) {
			// Every handler runs through here. An exception, COM failures included, is logged by
			// its message and goes no further into Outlook's event dispatch.
			try { action(); } catch (System.Exception e) { _log("Gruppenpostfach-Absender: " + e.Message); }
		}
	}
}
