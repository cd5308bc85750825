using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace EvlaRio.Core.Sync
{
    /// <summary>Der lokale Ordner, den <see cref="SyncEngine{T}"/> abgleicht.</summary>
    public interface ILocalFolder<T>
    {
        IList<LocalItem> Snapshot();
        T Read(string localId);
        /// <summary>Schreibt ein Element; <paramref name="localId"/> null legt es neu an.</summary>
        LocalItem Write(string localId, string uid, T value);
        /// <summary>Vermerkt die UID am Element.</summary>
        LocalItem Stamp(string localId, string uid);
        void Delete(string localId);
    }

    /// <summary>Das Gegenstück des Ordners auf dem Server.</summary>
    public interface IRemote<T>
    {
        /// <summary>
        /// Returns a level, a cursor and the changes after since. Each change carries its uid, a
        /// deleted flag, a version and the item.
        /// </summary>
        Task<(int level, long cursor, List<(string uid, bool deleted, long version, T item)> changes)> ChangesAsync(long since, CancellationToken ct);
        Task<long> SaveAsync(string uid, T item, CancellationToken ct);
        Task DeleteAsync(string uid, CancellationToken ct);
    }
}
