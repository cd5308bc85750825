/*
 * Turns the current explorer selection into up to 50 records, each with the internet message id,
 * subject, To line and whether the mail lies in its store's default sent folder. Items that are
 * not mail are skipped and do not count toward the limit. Each property read goes through Try, so
 * a failing read gives null or an empty string instead of aborting. Sent-folder entry ids are
 * cached per store for a single call.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Microsoft.Office.Interop.Outlook;

namespace EvlaRio.Outlook {
	/// <summary>
	/// Die in Outlook ausgewählten E-Mails für den Verlauf: Internet-Nachricht-ID, Betreff, Empfänger
	/// und ob sie im Ordner „Gesendete Elemente“ liegen.
	/// </summary>
	internal static class FollowupItems {
		/// <summary>
		/// Read through PropertyAccessor; a non-string result becomes null through the as cast.
		/// </summary>
		private const string MessageIdProperty = "http://schemas.microsoft.com/mapi/proptag/0x1035001F";
		/// <summary>Höchstzahl der übernommenen Elemente einer Auswahl.</summary>
		public const int Max = 50;

		public static List<Item> Selected(Microsoft.Office.Interop.Outlook.Application app) {
			var items = new List<Item>();
			var selection = app.ActiveExplorer()?.Selection;
			if (selection == null) return items;
			// Der Gesendet-Ordner wird je Postfach nur einmal nachgeschlagen.
			var sent = new Dictionary<string, string>();
			// Outlook collections are 1-based; the loop stops once Max items have been collected.
			for (var i = 1; i <= selection.Count && items.Count < Max; i++) {
				if (!(selection[i] is MailItem mail)) continue;
				items.Add(new Item {
					MessageId = Try(() => mail.PropertyAccessor.GetProperty(MessageIdProperty) as string),
					Subject = Try(() => mail.Subject) ?? string.Empty,
					Recipient = Try(() => mail.To) ?? string.Empty,
					Sent = IsInSentFolder(mail, sent)
				});
			}
			return items;
		}

		/// <summary>
		/// Compares the parent folder's entry id with the store's sent folder. A failed lookup
		/// caches an empty id, so every mail of that store returns false.
		/// </summary>
		private static bool IsInSentFolder(MailItem mail, Dictionary<string, string> cache) {
			try {
				if (!(mail.Parent is MAPIFolder folder)) return false;
				var store = folder.Store;
				if (!cache.TryGetValue(store.StoreID, out var id)) {
					id = Try(() => store.GetDefaultFolder(OlDefaultFolders.olFolderSentMail).EntryID) ?? string.Empty;
					cache[store.StoreID] = id;
				}
				return id.Length > 0 && folder.EntryID == id;
			} catch (COMException) {
				return false;
			}
		}

		/// <summary>
		/// Any exception gives null; the class constraint makes null a valid result.
		/// </summary>
		private static T Try<T>(Func<T> read) where T : class {
			try { return read(); } catch (System.Exception) { return null; }
		}

		internal sealed class Item {
			public string MessageId;
			public string Subject;
			public string Recipient;
			public bool Sent;
		}
	}
}
