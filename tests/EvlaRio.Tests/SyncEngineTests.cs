/*
 * Tests SyncEngine against in-memory fakes: Folder stands for the local folder and Remote for the
 * server. Within a test every Run shares one SyncState, so later runs depend on what earlier ones
 * recorded in it. Remote stamps each Put with an increasing counter that serves as version, change
 * marker and cursor. This lets ChangesAsync return either the full live set or only newer changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using EvlaRio.Core.Sync;
using Xunit;

namespace EvlaRio.Tests
{
    public class SyncEngineTests
    {
        sealed class Folder : ILocalFolder<string>
        {
            public readonly Dictionary<string, LocalItem> Items = new Dictionary<string, LocalItem>();
            public readonly Dictionary<string, string> Values = new Dictionary<string, string>();
            /// <summary>
            /// Counter for new local ids: the first item written without an id becomes L1, the next
            /// L2.
            /// </summary>
            int _next;

            /// <summary>
            /// The snapshot copies each item, so later writes to the fake during a run don't alter
            /// the list the engine holds.
            /// </summary>
            public IList<LocalItem> Snapshot() => Items.Values.Select(i => new LocalItem { LocalId = i.LocalId, Uid = i.Uid, ModifiedUtc = i.ModifiedUtc }).ToList();
            public string Read(string localId) => Values[localId];
            public LocalItem Write(string localId, string uid, string value)
            {
                localId = localId ?? "L" + ++_next;
                Values[localId] = value;
                return Items[localId] = new LocalItem { LocalId = localId, Uid = uid, ModifiedUtc = DateTime.UtcNow };
            }
            /// <summary>
            /// Stamp rewrites the stored value unchanged, so only the uid and the modification time
            /// move on.
            /// </summary>
            public LocalItem Stamp(string localId, string uid) => Write(localId, uid, Values[localId]);
            public void Delete(string localId) { Items.Remove(localId); Values.Remove(localId); }
        }

        sealed class Remote : IRemote<string>
        {
            /// <summary>
            /// Level is reported back by ChangesAsync; one test sets it to 2 to show that nothing
            /// is uploaded below three.
            /// </summary>
            public int Level = 5;
            public long Cursor;
            public readonly Dictionary<string, (long version, long changed, bool deleted, string value)> Items =
                new Dictionary<string, (long, long, bool, string)>();
            public int Deletes;

            /// <summary>
            /// Each Put raises Cursor and uses it as both version and change stamp: after putting
            /// "a" and "b", "a" holds 1, "b" holds 2 and Cursor is 2.
            /// </summary>
            public void Put(string uid, string value, bool deleted = false) { Cursor++; Items[uid] = (Cursor, Cursor, deleted, value); }

            public Task<(int level, long cursor, List<(string uid, bool deleted, long version, string item)> changes)> ChangesAsync(long since, CancellationToken ct)
            {
                // With since 0 it returns every item not deleted, as a first run needs. Otherwise
                // it returns every item changed after since, deleted ones included, so that
                // deletions reach the engine.
                var list = Items.Where(p => since == 0 ? !p.Value.deleted : p.Value.changed > since)
                                .Select(p => (p.Key, p.Value.deleted, p.Value.version, p.Value.value)).ToList();
                return Task.FromResult((Level, Cursor, list));
            }
            public Task<long> SaveAsync(string uid, string item, CancellationToken ct) { Put(uid, item); return Task.FromResult(Cursor); }
            /// <summary>
            /// Deletes counts server deletions; the item stays as a deleted entry with a new stamp,
            /// so later change lists carry it.
            /// </summary>
            public Task DeleteAsync(string uid, CancellationToken ct) { Deletes++; Put(uid, null, true); return Task.CompletedTask; }
        }

        static SyncResult Run(Folder folder, Remote remote, SyncState state) =>
            new SyncEngine<string>(folder, remote).RunAsync(state).GetAwaiter().GetResult();

        [Fact]
        public void FirstRunLoadsAllAndLaterRunsCarryChangesBothWays()
        {
            var folder = new Folder();
            var remote = new Remote();
            remote.Put("a", "Termin A");
            remote.Put("b", "Termin B");
            var state = new SyncState();

            Assert.Equal(2, Run(folder, remote, state).Downloaded);
            Assert.Equal(new[] { "Termin A", "Termin B" }, folder.Values.Values.OrderBy(v => v));

            // Neu in Outlook: geht mit neuer UID auf den Server.
            folder.Write(null, null, "Termin C");
            // The new local item has no uid yet; exactly one upload is expected.
            Assert.Equal(1, Run(folder, remote, state).Uploaded);
            Assert.Contains(remote.Items.Values, i => i.value == "Termin C" && !i.deleted);

            // In Outlook gelöscht: auf dem Server gelöscht.
            folder.Delete(folder.Items.Values.First(i => i.Uid == "a").LocalId);
            Assert.Equal(1, Run(folder, remote, state).DeletedRemote);
            Assert.True(remote.Items["a"].deleted);

            // Auf dem Server gelöscht: im Ordner gelöscht.
            remote.Put("b", null, deleted: true);
            // The server-side deletion carries a newer stamp than the engine last saw, so this run
            // picks it up and removes the local copy.
            Assert.Equal(1, Run(folder, remote, state).DeletedLocal);
            Assert.DoesNotContain("Termin B", folder.Values.Values);
        }

        [Fact]
        public void BelowLevelThreeNothingIsUploaded()
        {
            var folder = new Folder();
            var remote = new Remote { Level = 2 };
            remote.Put("a", "Termin A");
            var state = new SyncState();
            Run(folder, remote, state);

            folder.Write(null, null, "Eigener Eintrag");
            var result = Run(folder, remote, state);
            Assert.Equal(0, result.Uploaded);
            Assert.Single(remote.Items);
            // The local entry is gone from the folder too, so below level three the folder ends up
            // holding only the server's items.
            Assert.Equal(new[] { "Termin A" }, folder.Values.Values);
        }

        [Fact]
        public void MassDeleteReloadsInsteadOfDeletingOnServer()
        {
            var folder = new Folder();
            var remote = new Remote();
            for (int i = 0; i < 12; i++) remote.Put("u" + i, "Kontakt " + i);
            var state = new SyncState();
            Run(folder, remote, state);

            // Deleting all twelve local items at once counts as a mass delete. The engine reports
            // a problem and reloads the items instead of deleting them on the server, so Deletes
            // stays zero and all twelve come back.
            foreach (var id in folder.Items.Keys.ToList()) folder.Delete(id);
            var result = Run(folder, remote, state);
            Assert.Equal(0, remote.Deletes);
            Assert.Equal(12, folder.Values.Count);
            Assert.NotEmpty(result.Problems);
        }
    }
}
