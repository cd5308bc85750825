/*
 * Edits a cloud entry through a local working copy. StartAsync locks the entry, downloads it into
 * its own folder under local application data, writes a hidden JSON metadata file next to it and
 * opens it with the shell. A Windows Forms timer runs TickAsync every 5 seconds, and TickAsync
 * runs CheckAsync for each session. CheckAsync uploads settled writes whose hash changed and
 * renews the lock every 5 minutes while the file counts as open. After two closed checks with
 * nothing pending, it unlocks the entry and deletes the folder. Permanent upload errors mark a
 * session failed and keep its folder, and Resume reloads unfinished sessions from their metadata
 * files when the editor is constructed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Threading.Tasks;
using System.Windows.Forms;
using EvlaRio.Core.Api;
using Newtonsoft.Json;

namespace EvlaRio.Outlook {
	/// <summary>
	/// Datei aus der Firmen-Cloud direkt bearbeiten.
	/// 
	/// Der Eintrag wird gesperrt, die Datei in einen lokalen Ordner geholt und mit dem zuständigen Programm
	/// geöffnet. Jede gespeicherte Änderung wird hochgeladen und die Sperre regelmäßig verlängert.
	/// Die Bearbeitung gilt als zu Ende, sobald die Datei nicht mehr geöffnet ist und nichts mehr aussteht.
	/// </summary>
	internal sealed class CloudEditor : IDisposable {
		/// <summary>
		/// Hidden metadata file in every session folder; Resume deletes any folder without it.
		/// </summary>
		private const string MetaFile = ".ido-bearbeiten.json";
		/// <summary>
		/// Open reason whose consecutive occurrences are counted in HeldTicks.
		/// </summary>
		private const string OfficeHeld = "belegt";
		/// <summary>
		/// Closed checks in a row before a session ends: at the 5 s interval, a file seen closed at
		/// ticks t and t+5 s is finished at t+5 s.
		/// </summary>
		private const int MinClosed = 2;
		/// <summary>
		/// Handed to CloudEditing.OpenReason together with HeldTicks; 24 ticks of 5 s are about two
		/// minutes.
		/// </summary>
		private const int MaxHeld = 24;

		/// <summary>
		/// Used only by InOfficeList; both return an HRESULT where 0 means success.
		/// </summary>
		[DllImport("ole32.dll")]
		private static extern int GetRunningObjectTable(int reserved, out IRunningObjectTable table);

		[DllImport("ole32.dll")]
		private static extern int CreateBindCtx(int reserved, out IBindCtx context);

		/// <summary>
		/// Each session gets one subfolder here, named by the entry id or "id-n".
		/// </summary>
		private readonly string _root = Path.Combine(
			Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EvlaRio", "Bearbeiten");
		private readonly Func<ApiClient> _client;
		private readonly Func<string> _me;
		private readonly Action<string> _log;
		/// <summary>
		/// Active sessions keyed by entry id; FinishAsync, Lost and Fail remove entries, so failed
		/// sessions are never in it.
		/// </summary>
		private readonly Dictionary<long, Session> _sessions = new Dictionary<long, Session>();
		/// <summary>
		/// Windows Forms timer, so ticks arrive on the UI thread.
		/// </summary>
		private readonly Timer _timer = new Timer { Interval = 5000 };
		/// <summary>
		/// Re-entrancy guard: the async tick handler yields at each await while the timer keeps
		/// firing.
		/// </summary>
		private bool _ticking;

		public CloudEditor(Func<ApiClient> client, Func<string> me, Action<string> log) {
			_client = client;
			_me = me;
			_log = log;
			_timer.Tick += async (s, e) => await TickAsync();
			// Runs before the timer starts, so restored sessions are checked from the first tick.
			Resume();
			_timer.Start();
		}

		/// <summary>
		/// Eine Bearbeitung ist zu Ende gegangen.
		/// </summary>
		public event EventHandler Changed;

		/// <summary>
		/// Handler exceptions are logged and swallowed so that session cleanup continues after a
		/// failing subscriber.
		/// </summary>
		private void Raise() {
			try {
				Changed?.Invoke(this, EventArgs.Empty);
			} catch (Exception e) {
				_log("Firmen-Cloud: " + e.Message);
			}
		}

		public string Me => _me();
		public bool IsEditing(long id) => _sessions.ContainsKey(id);

		/// <summary>
		/// Returns null on success, or a message for the user. The steps run in order: refusal
		/// check, reuse of an open session, lock, download, registration and opening.
		/// </summary>
		public async Task<string> StartAsync(CloudEntry entry) {
			var refusal = CloudEditing.Refusal(entry, Me);
			if (refusal != null) return refusal;
			// A running session with an existing working copy is just opened again, without a new
			// lock or download.
			if (_sessions.TryGetValue(entry.Id, out var open) && !open.Failed && File.Exists(open.File)) {
				Open(open.File);
				return null;
			}

			var s = new Session { Id = entry.Id, Name = Safe(entry.Name), Dir = Path.Combine(_root, entry.Id.ToString()) };
			// Eine gescheiterte Bearbeitung behält ihre Fassung; die neue bekommt einen eigenen Ordner.
			for (var n = 2; Kept(s.Dir); n++) s.Dir = Path.Combine(_root, entry.Id + "-" + n);
			try {
				// The lock comes before any local work; if it fails, nothing has been created yet.
				using (var c = _client()) await c.CloudLockAsync(entry.Id);
				s.LastLock = DateTime.UtcNow;
			} catch (ApiException e) {
				return e.Message;
			}
			try {
				// A leftover folder that is not a failed session is wiped so the download starts
				// clean.
				if (Directory.Exists(s.Dir)) Directory.Delete(s.Dir, true);
				Directory.CreateDirectory(s.Dir);
				using (var c = _client()) await c.CloudDownloadAsync(entry.Id, s.File);
				// The downloaded hash and write time are the baseline, so the first check sees
				// nothing pending unless the file is written.
				s.Hash = HashOf(s.File);
				s.LastWrite = File.GetLastWriteTimeUtc(s.File);
				Save(s);
			} catch (Exception e) {
				// A failed download releases the lock and removes the folder, leaving neither
				// behind.
				await UnlockAsync(s.Id);
				TryDelete(s.Dir);
				_log("Firmen-Cloud: Bearbeiten von „" + entry.Name + "“ nicht möglich: " + e.Message);
				return e is ApiException ? e.Message : "Die Datei ließ sich nicht herunterladen: " + e.Message;
			}
			// Registered only after a successful download, so a failed start leaves no session.
			_sessions[s.Id] = s;
			_log("Firmen-Cloud: „" + entry.Name + "“ wird bearbeitet");
			Open(s.File);
			return null;
		}

		/// <summary>
		/// Bearbeitungen, die beim Beenden noch nicht abgeschlossen waren, werden beim nächsten Start
		/// wieder aufgenommen, damit ihre Änderungen noch hochgeladen und die Sperren aufgehoben werden.
		/// </summary>
		private void Resume() {
			try {
				if (!Directory.Exists(_root)) return;
				foreach (var dir in Directory.GetDirectories(_root)) {
					var meta = Path.Combine(dir, MetaFile);
					if (!File.Exists(meta)) {
						TryDelete(dir);
						continue;
					}
					var s = JsonConvert.DeserializeObject<Session>(File.ReadAllText(meta));
					// Failed sessions stay on disk for the user but are not tracked again.
					if (s == null || s.Id <= 0 || s.Failed) continue;
					s.Dir = dir;
					// MinValue makes the first check treat the file as pending and compare it with
					// the stored hash, so edits made before shutdown are still uploaded. Started
					// at MinValue skips the grace period.
					s.LastWrite = DateTime.MinValue;
					s.Started = DateTime.MinValue;
					s.LastLock = DateTime.UtcNow;
					_sessions[s.Id] = s;
				}
				if (_sessions.Count > 0)
					_log("Firmen-Cloud: " + _sessions.Count + " Bearbeitung(en) vom letzten Start wieder aufgenommen");
			} catch (Exception e) {
				_log("Firmen-Cloud: Bearbeitungen nicht wieder aufgenommen: " + e.Message);
			}
		}

		private async Task TickAsync() {
			// Skipped while a previous tick is still awaiting, or when there are no sessions.
			if (_ticking || _sessions.Count == 0) return;
			_ticking = true;
			try {
				UiThread.Ensure();
				// Iterates a copy because CheckAsync removes finished or failed sessions from the
				// dictionary.
				foreach (var s in _sessions.Values.ToList())
					try {
						// Errors are caught per session so one session cannot stop the others.
						await CheckAsync(s);
					} catch (Exception e) {
						_log("Firmen-Cloud: Bearbeitung „" + s.Name + "“: " + e.Message);
					}
			} finally {
				_ticking = false;
			}
		}

		/// <summary>
		/// Order per check: a missing working copy ends the session; a settled change is uploaded;
		/// the open reason is determined; then either the lock is renewed or a closed tick is
		/// counted.
		/// </summary>
		private async Task CheckAsync(Session s) {
			// Without a working copy there is nothing to upload, so the session is only finished
			// and unlocked.
			if (!File.Exists(s.File)) {
				await FinishAsync(s, "Arbeitskopie nicht mehr vorhanden");
				return;
			}
			var write = File.GetLastWriteTimeUtc(s.File);
			// Pending means the write time differs from the last write that was uploaded or found
			// unchanged.
			var pending = write != s.LastWrite;
			// Example: written at 12:00:00.5 and checked at 12:00:01, only 0.5 s have passed, so
			// it waits; the tick at 12:00:06 uploads.
			if (pending && DateTime.UtcNow - write >= Settle) {
				// Hochgeladen wird eine Momentaufnahme, damit Hash und hochgeladene Fassung übereinstimmen.
				var snapshot = Path.GetTempFileName();
				try {
					string hash;
					try {
						// Mit vollem Teilen-Zugriff lesen, damit der Abgleich auch bei geöffneter Datei möglich ist.
						using (var src = new FileStream(s.File, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
						using (var dst = File.Create(snapshot)) src.CopyTo(dst);
						hash = HashOf(snapshot);
					} catch (IOException) {
						// Die Datei wird noch geschrieben – nächster Durchgang.
						return;
					}
					// An equal hash means only the time stamp changed; nothing is uploaded, but
					// the baseline moves on below.
					if (hash != s.Hash) {
						try {
							using (var c = _client()) await c.CloudReplaceAsync(snapshot, s.Id);
						} catch (ApiException e) when (Temporary(e)) {
							// Nichts verloren: die Datei ist noch geändert und der nächste Takt prüft von neuem.
							_log("Firmen-Cloud: „" + s.Name + "“ noch nicht gespeichert (" + e.Message + "), neuer Versuch gleich");
							// Null keeps LastWrite and pending unchanged, so the next tick retries
							// the upload.
							hash = null;
						} catch (ApiException e) {
							// Fail removes the session, so no further check runs for it.
							Fail(s, e.Message);
							return;
						}
						if (hash != null) {
							s.Hash = hash;
							Save(s);
							_log("Firmen-Cloud: neue Fassung von „" + s.Name + "“ gespeichert");
							NoticeForm.Notify("In der Firmen-Cloud gespeichert", "„" + s.Name + "“ ist jetzt für Ihre Kollegen aktuell.");
						}
					}
					// Reached with a hash after a successful upload or with unchanged content;
					// both settle the change.
					if (hash != null) {
						s.LastWrite = write;
						pending = false;
					}
				} finally {
					try { File.Delete(snapshot); } catch (IOException) { }
				}
			}

			// For 30 s after a start the file counts as open, giving the program time to open it.
			var reason = DateTime.UtcNow - s.Started < Grace ? "start" : OpenReason(s);
			// Logged only when the reason changes, not on every tick.
			if (reason != s.Reason) {
				_log("Firmen-Cloud: „" + s.Name + "“ " + (reason == null ? "ist geschlossen" : "gilt als geöffnet (" + reason + ")"));
				s.Reason = reason;
			}
			// Any other reason, including null, resets the count to 0.
			s.HeldTicks = reason == OfficeHeld ? s.HeldTicks + 1 : 0;
			// While the file is open, the closed count restarts and the session never finishes on
			// this tick.
			if (reason != null) {
				s.ClosedTicks = 0;
				// Example: locked at 12:00, so the tick at or after 12:05 renews.
				if (DateTime.UtcNow - s.LastLock >= Renew)
					try {
						using (var c = _client()) await c.CloudLockAsync(s.Id);
						s.LastLock = DateTime.UtcNow;
					} catch (ApiException e) when (Temporary(e)) {
						// Kommt wieder – beim nächsten Durchgang wird erneut verlängert.
					} catch (ApiException e) {
						// Die Sperre ist nicht mehr zu halten.
						Lost(s, e.Message);
					}
				return;
			}
			// A pending change leaves ClosedTicks untouched, so a file is never finished with
			// unsaved work.
			if (!pending && ++s.ClosedTicks >= MinClosed) await FinishAsync(s, null);
		}

		/// <summary>
		/// Status 0, 5xx and 429 are retried on later ticks; every other status is treated as
		/// permanent.
		/// </summary>
		private static bool Temporary(ApiException e) => e.Status == 0 || e.Status >= 500 || e.Status == 429;

		/// <summary>
		/// Called when the lock cannot be renewed. An unreadable file leaves hash null, which
		/// differs from the stored hash and so goes to Fail, keeping the copy.
		/// </summary>
		private void Lost(Session s, string reason) {
			string hash = null;
			try { hash = HashOf(s.File); } catch (IOException) { }
			// Geändert und noch nicht in der Cloud: nicht löschen, sondern merken – der Nutzer holt die Datei.
			if (hash != s.Hash) {
				Fail(s, reason);
				return;
			}
			// The lock is not released here. The metadata file is deleted first, so if the folder
			// survives TryDelete, Resume removes it on the next start.
			_sessions.Remove(s.Id);
			try { File.Delete(Path.Combine(s.Dir, MetaFile)); } catch (Exception) { }
			TryDelete(s.Dir);
			_log("Firmen-Cloud: Bearbeitung von „" + s.Name + "“ beendet: " + reason);
			Raise();
			NoticeForm.Notify("Bearbeitung beendet", reason + " Ihre bisherigen Änderungen sind gespeichert. Weitere Änderungen bitte unter einem anderen Namen speichern.");
		}

		/// <summary>
		/// The Failed flag makes repeated calls do nothing. Saving it lets Resume skip the folder
		/// and makes Kept protect it, while the lock stays in place.
		/// </summary>
		private void Fail(Session s, string reason) {
			if (s.Failed) return;
			s.Failed = true;
			Save(s);
			_sessions.Remove(s.Id);
			_log("Firmen-Cloud: „" + s.Name + "“ nicht gespeichert: " + reason);
			Raise();
			Ui.Info("„" + s.Name + "“ konnte nicht in der Firmen-Cloud gespeichert werden:\n" + reason +
				"\n\nIhre Fassung liegt hier und geht nicht verloren:\n" + s.File +
				"\n\nBitte speichern Sie sie unter einem anderen Namen und laden Sie sie im Fenster „Firmen-Cloud“ hoch.");
		}

		/// <summary>
		/// The session is removed before the awaited unlock, so later ticks no longer see it.
		/// </summary>
		private async Task FinishAsync(Session s, string reason) {
			_sessions.Remove(s.Id);
			await UnlockAsync(s.Id);
			TryDelete(s.Dir);
			_log("Firmen-Cloud: Bearbeitung von „" + s.Name + "“ beendet" + (reason != null ? " (" + reason + ")" : ""));
			Raise();
		}

		/// <summary>
		/// Failures are only logged; the caller's cleanup continues.
		/// </summary>
		private async Task UnlockAsync(long id) {
			try {
				using (var c = _client()) await c.CloudUnlockAsync(id);
			} catch (Exception e) {
				_log("Firmen-Cloud: Sperre nicht aufgehoben (läuft von selbst ab): " + e.Message);
			}
		}

		/// <summary>
		/// Grund, aus dem die Datei noch als geöffnet gilt, oder null – ermittelt aus den Dateien im
		/// Arbeitsordner, der Tabelle laufender Objekte und der Dateisperre.
		/// </summary>
		private static string OpenReason(Session s) {
			// An exclusive open fails while another process holds the file, so free becomes false.
			var free = true;
			try {
				using (new FileStream(s.File, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { }
			} catch (IOException) {
				free = false;
			} catch (UnauthorizedAccessException) {
				free = false;
			}
			// Combines the folder's file list, the running object table, the lock test and the
			// held count into one reason, or null.
			return CloudEditing.OpenReason(Directory.GetFiles(s.Dir), InOfficeList(s.File), free, s.HeldTicks, MaxHeld);
		}

		/// <summary>
		/// Steht die Datei in der Tabelle laufender Objekte? Ein geöffnetes Dokument hält nicht immer
		/// eine Dateisperre.
		/// </summary>
		private static bool InOfficeList(string path) {
			IRunningObjectTable table = null;
			IEnumMoniker moniker = null;
			IBindCtx ctx = null;
			try {
				// A nonzero HRESULT or a missing table counts as not listed.
				if (GetRunningObjectTable(0, out table) != 0 || table == null) return false;
				if (CreateBindCtx(0, out ctx) != 0) return false;
				// Display names of file monikers are compared with the full path, ignoring case.
				var full = Path.GetFullPath(path);
				table.EnumRunning(out moniker);
				var one = new IMoniker[1];
				// Next returns 0 while it fetched one moniker; any other value ends the
				// enumeration.
				while (moniker.Next(1, one, IntPtr.Zero) == 0) {
					try {
						one[0].GetDisplayName(ctx, null, out var name);
						if (string.Equals(name, full, StringComparison.OrdinalIgnoreCase)) return true;
					} catch (COMException) {
					} finally {
						// Each moniker is released, even when its name matched and the method
						// returns true.
						if (Marshal.IsComObject(one[0])) Marshal.ReleaseComObject(one[0]);
					}
				}
			} catch (COMException) {
			} finally {
				if (moniker != null && Marshal.IsComObject(moniker)) Marshal.ReleaseComObject(moniker);
				if (ctx != null && Marshal.IsComObject(ctx)) Marshal.ReleaseComObject(ctx);
				if (table != null && Marshal.IsComObject(table)) Marshal.ReleaseComObject(table);
			}
			return false;
		}

		/// <summary>
		/// Full sharing lets hashing run while the editor has the file open; an exclusive holder
		/// still causes an IOException.
		/// </summary>
		private static string HashOf(string path) {
			using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
				return CloudEditing.Hash(stream);
		}

		/// <summary>
		/// Hidden is cleared first because File.WriteAllText cannot overwrite a hidden file.
		/// </summary>
		private void Save(Session s) {
			try {
				var meta = Path.Combine(s.Dir, MetaFile);
				if (File.Exists(meta)) File.SetAttributes(meta, FileAttributes.Normal);
				File.WriteAllText(meta, JsonConvert.SerializeObject(s));
				File.SetAttributes(meta, FileAttributes.Hidden);
			} catch (Exception e) {
				// Fehlt sie, ist die Bearbeitung nach einem Neustart nur nicht mehr zuzuordnen.
				_log("Firmen-Cloud: Bearbeitungsstand nicht gespeichert: " + e.Message);
			}
		}

		/// <summary>
		/// The shell chooses the program associated with the file's extension.
		/// </summary>
		private void Open(string path) {
			try {
				Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
			} catch (Exception e) {
				_log("Firmen-Cloud: Öffnen fehlgeschlagen: " + e.Message);
				Ui.Info("Die Datei ließ sich nicht öffnen: " + e.Message);
			}
		}

		/// <summary>
		/// True only if the metadata says failed; a missing folder or file raises an IOException
		/// and gives false.
		/// </summary>
		private static bool Kept(string dir) {
			try {
				return JsonConvert.DeserializeObject<Session>(File.ReadAllText(Path.Combine(dir, MetaFile)))?.Failed == true;
			} catch (IOException) {
				return false;
			}
		}

		/// <summary>
		/// Attributes are reset because Directory.Delete fails on read-only files; errors are
		/// ignored.
		/// </summary>
		private static void TryDelete(string dir) {
			try {
				if (Directory.Exists(dir)) {
					foreach (var f in Directory.GetFiles(dir)) File.SetAttributes(f, FileAttributes.Normal);
					Directory.Delete(dir, true);
				}
			} catch (Exception) { }
		}

		/// <summary>
		/// Invalid characters become '_'. Only the last 120 characters are kept, so the extension
		/// survives: a 130-character name loses its first 10.
		/// </summary>
		private static string Safe(string name) {
			foreach (var c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
			return name.Length > 120 ? name.Substring(name.Length - 120) : name;
		}

		/// <summary>
		/// Only the timer stops; session folders stay on disk for Resume.
		/// </summary>
		public void Dispose() {
			_timer.Stop();
			_timer.Dispose();
		}

		/// <summary>
		/// Lock renewal interval while the file is open.
		/// </summary>
		private static readonly TimeSpan Renew = TimeSpan.FromMinutes(5);
		/// <summary>
		/// Time after a start during which the file counts as open.
		/// </summary>
		private static readonly TimeSpan Grace = TimeSpan.FromSeconds(30);
		/// <summary>
		/// Minimum age of the last write before it is uploaded.
		/// </summary>
		private static readonly TimeSpan Settle = TimeSpan.FromSeconds(2);

		/// <summary>
		/// Only Id, Name, Hash and Failed go into the metadata JSON; all other members exist only
		/// at run time.
		/// </summary>
		private sealed class Session {
			[JsonProperty("id")] public long Id { get; set; }
			[JsonProperty("name")] public string Name { get; set; }
			[JsonProperty("hash")] public string Hash { get; set; }
			[JsonProperty("failed")] public bool Failed { get; set; }
			[JsonIgnore] public string Dir { get; set; }
			/// <summary>
			/// Derived from Dir on every access, so it follows the folder chosen in StartAsync or
			/// Resume.
			/// </summary>
			[JsonIgnore] public string File => Path.Combine(Dir, Name);
			[JsonIgnore] public DateTime LastWrite { get; set; }
			[JsonIgnore] public DateTime LastLock { get; set; }
			/// <summary>Aufeinanderfolgende Durchgänge, in denen die Datei geschlossen war – erst nach ein paar endet die Bearbeitung.</summary>
			[JsonIgnore] public int ClosedTicks { get; set; }
			[JsonIgnore] public string Reason { get; set; }
			/// <summary>Wie viele Durchgänge hintereinander „belegt“ als Grund gefunden wurde.</summary>
			[JsonIgnore] public int HeldTicks { get; set; }
			/// <summary>
			/// New sessions start their grace period now; Resume sets MinValue.
			/// </summary>
			[JsonIgnore] public DateTime Started { get; set; } = DateTime.UtcNow;
		}
	}
}
