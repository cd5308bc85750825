using System;
using System.Runtime.InteropServices;
using Microsoft.Office.Interop.Outlook;

namespace EvlaRio.Outlook {
	/// <summary>
	/// Was im Gruppenpostfach gelöscht wird, landet im Papierkorb des Gruppenpostfachs und nicht im
	/// Papierkorb des eigenen Postfachs. Wird im Papierkorb des Gruppenpostfachs gelöscht, ist das
	/// Element danach endgültig entfernt.
	/// </summary>
	internal sealed class GroupTrash : IDisposable {
		/// <summary>
		/// Compared case-insensitively and tried in this order. The first name found under the top
		/// folder wins.
		/// </summary>
		private static readonly string[] TrashNames = { "Gelöschte Elemente", "Deleted Items", "Trash" };

		private readonly Microsoft.Office.Interop.Outlook.Application _app;
		private readonly Action<string> _log;
		private readonly Explorer _explorer;
		private MAPIFolder _folder;
		private MAPIFolder _groupTrash;
		/// <summary>
		/// True while this class moves items itself, so the BeforeItemMove raised by its own Move
		/// is ignored.
		/// </summary>
		private bool _moving;

		public GroupTrash(Microsoft.Office.Interop.Outlook.Application app, Action<string> log) {
			_app = app;
			_log = log;
			_explorer = app.ActiveExplorer();
			_explorer.FolderSwitch += Switch;
			Switch();
		}

		public void Dispose() {
			_explorer.FolderSwitch -= Switch;
			Hook(false);
		}

		// BeforeItemMove hängt am geöffneten Ordner und zieht mit jedem Ordnerwechsel um.
		private void Switch() => Guard(() => {
			// Unhook the old folder before _folder is replaced, or its handler would stay
			// attached.
			Hook(false);
			OnFolderSwitch();
			Hook(true);
		});

		private void Hook(bool on) {
			if (!(_folder is MAPIFolderEvents_12_Event events)) return;
			if (on) events.BeforeItemMove += OnBeforeItemMove;
			else events.BeforeItemMove -= OnBeforeItemMove;
		}

		private void OnFolderSwitch() => Guard(() => {
			_folder = _explorer.CurrentFolder;
			_groupTrash = TrashOf(_folder);
		});

		private static MAPIFolder TrashOf(MAPIFolder folder) {
			// Den obersten Ordner unterhalb von „Shared“ suchen; dort liegt der Papierkorb.
			var top = folder;
			while (true) {
				// Stops at the folder directly below "Shared". Stops at the store's root when
				// there is no parent folder.
				if (!(top.Parent is MAPIFolder parent) || string.Equals(parent.Name, "Shared", StringComparison.OrdinalIgnoreCase)) break;
				top = parent;
			}
			foreach (var n in TrashNames)
				foreach (MAPIFolder f in top.Folders)
					if (string.Equals(f.Name, n, StringComparison.OrdinalIgnoreCase)) return f;
			return null;
		}

		private void OnBeforeItemMove(object item, MAPIFolder moveTo, ref bool cancel) {
			// Returns at once for its own moves and when either folder is unknown.
			if (_moving || moveTo == null || _folder == null || _groupTrash == null) return;
			try {
				if (!IsOwnTrash(moveTo)) return;
				// If the open folder is the group trash itself, the item is moved to the target
				// and deleted there. Per the class summary, that removes it for good.
				var sameFolder = SameFolder(_folder, _groupTrash);
				// Cancel is set before moving, so Outlook does not carry out its own move as well.
				cancel = true;
				_moving = true;
				if (sameFolder) Delete(Move(item, moveTo));
				else { var moved = Move(item, _groupTrash); if (moved != null && Marshal.IsComObject(moved)) Marshal.ReleaseComObject(moved); }
			} catch (System.Exception e) {
				// On any failure the cancel is withdrawn and Outlook's original move goes ahead.
				cancel = false;
				_log("Gruppenpostfach löschen: " + e.Message);
			} finally {
				_moving = false;
			}
		}

		/// <summary>Ist das Ziel der Papierkorb eines eigenen Postfachs?</summary>
		private bool IsOwnTrash(MAPIFolder target) {
			// Ein Ordner im Gruppenpostfach ist nie der eigene Papierkorb.
			if (GroupSender.GroupOf(target.FolderPath) != null) return false;
			// Zuerst der Standardordner des Postfachs, sonst ein Papierkorb-Name direkt unter dem
			// obersten Ordner eines Postfachs.
			try {
				// A COMException here is ignored; the name check below decides instead.
				var own = target.Store?.GetDefaultFolder(OlDefaultFolders.olFolderDeletedItems);
				if (own != null && SameFolder(own, target)) return true;
			} catch (COMException) { }
			// A trash name counts only for a folder whose parent is the top folder of a mailbox,
			// that is, whose grandparent is not a folder.
			if (Array.Exists(TrashNames, n => string.Equals(target.Name, n, StringComparison.OrdinalIgnoreCase)) &&
				target.Parent is MAPIFolder parent && !(parent.Parent is MAPIFolder)) return true;
			return false;
		}

		private bool SameFolder(MAPIFolder a, MAPIFolder b) {
			// If the EntryIDs cannot be compared, folder paths are compared case-insensitively.
			try { return _app.Session.CompareEntryIDs(a.EntryID, b.EntryID); } catch (COMException) { return string.Equals(a.FolderPath, b.FolderPath, StringComparison.OrdinalIgnoreCase); }
		}

		// Die Elementtypen haben keine gemeinsame Schnittstelle mit Move und Delete.
		private static object Move(object item, MAPIFolder to) {
			switch (item) {
				case MailItem m: return m.Move(to);
				case MeetingItem m: return m.Move(to);
				case ReportItem m: return m.Move(to);
				case PostItem m: return m.Move(to);
				default: throw new InvalidOperationException("Elementtyp nicht unterstützt");
			}
		}

		private static void Delete(object item) {
			switch (item) {
				case MailItem m: m.Delete(); return;
				case MeetingItem m: m.Delete(); return;
				case ReportItem m: m.Delete(); return;
				case PostItem m: m.Delete(); return;
				default: throw new InvalidOperationException("Elementtyp nicht unterstützt");
			}
		}

		private void Guard(System.Action action) {
			try { action(); } catch (System.Exception e) { _log("Gruppenpostfach-Papierkorb: " + e.Message); }
		}
	}
}
