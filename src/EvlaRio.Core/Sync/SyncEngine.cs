using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using EvlaRio.Core.Api;

namespace EvlaRio.Core.Sync
{
    /// <summary>
    /// Synchronisiert einen lokalen Ordner mit seinem Gegenstück auf dem Server. Die
    /// Engine kennt weder Outlook noch das Übertragungsprotokoll – beides steckt in den
    /// Schnittstellen <see cref="ILocalFolder{TItem}"/> und <see cref="IRemote{TItem}"/>.
    ///
    /// Abgleich je Lauf:
    ///   1. neue und geänderte lokale Elemente hochladen, neue erhalten dabei eine UID;
    ///   2. im Ordner gelöschte Elemente auf dem Server entfernen;
    ///   3. Server-Änderungen seit dem letzten Lauf holen.
    /// </summary>
    public sealed class SyncEngine<T>
    {
        /// <summary>Ab dieser Zahl lokal fehlender Elemente – sofern mehr als die Hälfte des
        /// gespeicherten Bestands – wird der Ordner vom Server neu geladen, statt die Lücken
        /// als Löschungen auf den Server zu übertragen.</summary>
        public const int MassDelete = 10;

        /// <summary>
        /// Modification times up to 2 seconds apart count as unchanged.
        /// </summary>
        private static readonly TimeSpan Tolerance = TimeSpan.FromSeconds(2);

        private readonly ILocalFolder<T> _local;
        private readonly IRemote<T> _remote;
        private readonly Func<string> _newUid;

        public SyncEngine(ILocalFolder<T> local, IRemote<T> remote, Func<string> newUid = null)
        {
            _local = local;
            _remote = remote;
            // The default UID is 32 hex characters followed by "@outlook".
            _newUid = newUid ?? (() => Guid.NewGuid().ToString("N") + "@outlook");
        }

        /// <summary>
        /// Changes state in place: Level, Items and Cursor. A negative Level forces a full
        /// download.
        /// </summary>
        public async Task<SyncResult> RunAsync(SyncState state, CancellationToken ct = default)
        {
            var result = new SyncResult();

            // Ohne gültige Stufe holt der Lauf den gesamten Bestand vom Server.
            bool full = state.Level < 0;
            (int Level, long Cursor, List<(string Uid, bool Deleted, long Version, T Item)> Changes) first = default;
            if (full)
            {
                first = await _remote.ChangesAsync(0, ct);
                state.Level = first.Level;
                // Stored entries are dropped; the download below rebuilds them from first.
                state.Items.Clear();
            }

            var snapshot = _local.Snapshot();
            var byLocal = snapshot.Where(i => i.LocalId != null).ToDictionary(i => i.LocalId, i => i);

            // Fehlt lokal ein großer Teil des gespeicherten Bestands, wird er neu geladen
            // statt als Löschungen auf den Server zu gehen.
            if (!full)
            {
                int missing = state.Items.Values.Count(e => !byLocal.ContainsKey(e.LocalId));
                // Example: 16 of 30 stored items missing is at least 10, and 32 > 30, so the
                // folder is reloaded. 9 missing is below MassDelete and goes out as deletions.
                if (missing >= MassDelete && missing * 2 > state.Items.Count)
                {
                    result.Problems.Add(missing + " Elemente fehlen in Outlook – sie werden vom Server neu geladen.");
                    full = true;
                    first = await _remote.ChangesAsync(0, ct);
                    state.Level = first.Level;
                    state.Items.Clear();
                }
            }

            // Erst ab Stufe 3 werden lokale Änderungen auf den Server geschrieben.
            bool canCreate = state.Level >= 3;

            bool resync = false;
            if (!full)
            {
                foreach (var item in snapshot)
                {
                    ct.ThrowIfCancellationRequested();

                    var entry = item.Uid != null && state.Items.TryGetValue(item.Uid, out var stored) ? stored : null;
                    // Eine UID, die im Bestand zu einem anderen Element gehört, wurde mitkopiert:
                    // das Element gilt als neu.
                    if (entry != null && entry.LocalId != item.LocalId)
                    {
                        entry = null;
                        item.Uid = null;
                    }

                    // Items without a stored entry also get past this check and are uploaded as
                    // new.
                    if (entry != null && item.ModifiedUtc - entry.ModifiedUtc <= Tolerance)
                        continue;

                    if (!canCreate)
                    {
                        // Below level 3 nothing is uploaded. resync makes the fetch full instead,
                        // which overwrites changed items from the server and deletes new ones.
                        resync = true;
                        continue;
                    }

                    try
                    {
                        var uid = item.Uid ?? _newUid();
                        // Stamp writes the UID into the local item. Its returned ModifiedUtc is
                        // stored, so the stamp does not count as a change on the next run.
                        var stamped = item.Uid == null ? _local.Stamp(item.LocalId, uid) : item;
                        var version = await _remote.SaveAsync(uid, _local.Read(stamped.LocalId), ct);
                        state.Items[uid] = new SyncEntry
                        {
                            LocalId = stamped.LocalId,
                            ModifiedUtc = stamped.ModifiedUtc,
                            Version = version,
                        };
                        result.Uploaded++;
                    }
                    catch (ApiException e) when (e.Kind == ApiErrorKind.Forbidden
                                              || e.Kind == ApiErrorKind.Validation)
                    {
                        // Der Server bleibt unverändert, also den Bestand gegen den Server prüfen.
                        result.Problems.Add(e.Message);
                        resync = true;
                    }
                }

                // Im Ordner gelöschte Elemente.
                foreach (var pair in state.Items.ToList())
                {
                    if (byLocal.ContainsKey(pair.Value.LocalId)) continue;

                    if (!canCreate)
                    {
                        resync = true;
                        continue;
                    }

                    try
                    {
                        // The entry is removed only after the server confirmed. Other errors
                        // propagate and leave the entry in place.
                        await _remote.DeleteAsync(pair.Key, ct);
                        state.Items.Remove(pair.Key);
                        result.DeletedRemote++;
                    }
                    catch (ApiException e) when (e.Kind == ApiErrorKind.Forbidden)
                    {
                        // Der Eintrag entfällt, sonst versucht jeder Lauf dasselbe.
                        result.Problems.Add(e.Message);
                        state.Items.Remove(pair.Key);
                        resync = true;
                    }
                }
            }

            // A full or resync run always fetches from 0, and then the pass at the end removes
            // what the server no longer lists.
            var since = full || resync ? 0L : state.Cursor;

            (int Level, long Cursor, List<(string Uid, bool Deleted, long Version, T Item)> Changes) changes =
                full ? first : await _remote.ChangesAsync(since, ct);

            // Meldet der Server eine andere Stufe als gespeichert, gilt nur noch der
            // gesamte Bestand, und jedes Element wird neu geschrieben.
            bool levelChanged = changes.Level != state.Level;
            // A fetch that was already full is not repeated. levelChanged stays true, so every
            // item is rewritten below.
            if (levelChanged && since != 0)
            {
                since = 0;
                changes = await _remote.ChangesAsync(0, ct);
            }
            state.Level = changes.Level;

            // Taken again because Stamp and uploads above may have changed items.
            var current = _local.Snapshot().Where(i => i.LocalId != null)
                                .ToDictionary(i => i.LocalId, i => i);

            // Lokale Elemente mit UID, die noch keinem Eintrag im Bestand zugeordnet sind.
            var known = new HashSet<string>(state.Items.Values.Select(e => e.LocalId));
            var unclaimed = new Dictionary<string, LocalItem>();
            foreach (var item in current.Values)
                if (item.Uid != null && !known.Contains(item.LocalId) && !unclaimed.ContainsKey(item.Uid))
                    unclaimed[item.Uid] = item;

            var seen = new HashSet<string>();
            foreach (var change in changes.Changes)
            {
                ct.ThrowIfCancellationRequested();
                seen.Add(change.Uid);
                state.Items.TryGetValue(change.Uid, out var entry);
                // A local item already carrying this UID is adopted. Version -1 differs from any
                // server version other than -1, so the item is rewritten.
                if (entry == null && unclaimed.TryGetValue(change.Uid, out var late))
                {
                    entry = new SyncEntry
                    {
                        LocalId = late.LocalId,
                        ModifiedUtc = late.ModifiedUtc,
                        Version = -1,
                    };
                    state.Items[change.Uid] = entry;
                }
                var have = entry != null && current.TryGetValue(entry.LocalId, out var present)
                    ? present
                    : null;

                if (change.Deleted)
                {
                    if (have != null) { _local.Delete(have.LocalId); result.DeletedLocal++; }
                    state.Items.Remove(change.Uid);
                    continue;
                }

                // A local edit still newer than the stored state at this point is overwritten by
                // the server copy.
                bool localChanged = have != null && have.ModifiedUtc - entry.ModifiedUtc > Tolerance;

                if (have == null || entry.Version != change.Version || localChanged || levelChanged)
                {
                    var item = _local.Write(have?.LocalId, change.Uid, change.Item);
                    state.Items[change.Uid] = new SyncEntry
                    {
                        LocalId = item.LocalId,
                        ModifiedUtc = item.ModifiedUtc,
                        Version = change.Version,
                    };
                    result.Downloaded++;
                }
            }

            // Nach einem vollständigen Abruf entfällt, was der Server nicht mehr kennt.
            // Lokale Elemente ohne Eintrag werden bei Schreibrecht hochgeladen, sonst entfernt.
            if (since == 0)
            {
                // Only after a full listing can a missing UID mean the server deleted it.
                foreach (var pair in state.Items.ToList())
                {
                    if (seen.Contains(pair.Key)) continue;
                    if (current.ContainsKey(pair.Value.LocalId))
                    {
                        _local.Delete(pair.Value.LocalId);
                        result.DeletedLocal++;
                    }
                    state.Items.Remove(pair.Key);
                }

                var mapped = new HashSet<string>(state.Items.Values.Select(e => e.LocalId));
                foreach (var item in current.Values)
                {
                    // With write level, unmapped items are uploaded only in a full run; a resync
                    // run leaves them alone.
                    if (mapped.Contains(item.LocalId) || (state.Level >= 3 && !full)) continue;

                    if (state.Level >= 3)
                    {
                        try
                        {
                            // The item's own UID is reused unless the server already lists it,
                            // since that UID belongs to another item.
                            var uid = item.Uid != null && !seen.Contains(item.Uid) ? item.Uid : _newUid();
                            var stamped = _local.Stamp(item.LocalId, uid);
                            var version = await _remote.SaveAsync(uid, _local.Read(stamped.LocalId), ct);
                            state.Items[uid] = new SyncEntry
                            {
                                LocalId = stamped.LocalId,
                                ModifiedUtc = stamped.ModifiedUtc,
                                Version = version,
                            };
                            result.Uploaded++;
                        }
                        catch (ApiException e) when (e.Kind == ApiErrorKind.Forbidden
                                                  || e.Kind == ApiErrorKind.Validation)
                        {
                            result.Problems.Add(e.Message);
                        }
                        continue;
                    }

                    // Without write level, a local item the server does not list is deleted.
                    _local.Delete(item.LocalId);
                    result.DeletedLocal++;
                }
            }

            // The cursor advances only when the run completes. Cancellation or an error keeps the
            // old one, so the next run fetches from it again.
            state.Cursor = changes.Cursor;
            return result;
        }
    }
}
