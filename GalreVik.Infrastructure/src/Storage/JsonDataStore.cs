/*
 * Keeps every entity collection as one JSON array file directly in the data folder (Users.json,
 * Orders.json …, UTF-8 without a BOM). Collections are loaded on first use and held in memory;
 * reads hand out deep copies. A transaction queues its inserts, updates and deletes, sees them in
 * its own reads, and writes the touched files (each to a .tmp, then moved into place) only when
 * its callback returns. Versions are checked and raised, and the entity stamps set, here.
 */
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text.Json;
using GalreVik.Application.Abstractions;
using GalreVik.Application.Common;
using GalreVik.Application.Security;
using GalreVik.Domain.Common;

namespace GalreVik.Infrastructure.Storage;

/// <summary>
/// The one <see cref="IDataStore"/>. One transaction runs at a time; plain reads never wait for it,
/// because they read the committed collections, which a commit replaces rather than changes.
/// </summary>
public sealed class JsonDataStore(IAppPaths paths, IClock clock, ISessionContext session) : IDataStore
{
    /// <summary>The program's one set of JSON options (enums by name, computed properties left out).</summary>
    static readonly JsonSerializerOptions Options = Json.Options;

    readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>Committed rows by entity type; a table is never changed once it is published here.</summary>
    readonly Dictionary<Type, Table> _tables = [];

    sealed record Table(List<Entity> Rows, Dictionary<Guid, Entity> ById);

    /// <summary>A queued write: Row is null for a delete; IsNew marks an insert.</summary>
    sealed record Change(Entity? Row, bool IsNew);

    public Task<List<T>> QueryAsync<T>(Expression<Func<T, bool>>? filter = null, CancellationToken ct = default) where T : Entity
    {
        var f = filter?.Compile() ?? (_ => true);
        return Task.FromResult(Load(typeof(T)).Rows.Cast<T>().Where(f).Select(Json.Clone).ToList());
    }

    public Task<T?> GetAsync<T>(Guid id, CancellationToken ct = default) where T : Entity =>
        Task.FromResult(Load(typeof(T)).ById.TryGetValue(id, out var row) ? Json.Clone((T)row) : null);

    public Task<int> CountAsync<T>(Expression<Func<T, bool>>? filter = null, CancellationToken ct = default) where T : Entity =>
        Task.FromResult(filter is null ? Load(typeof(T)).Rows.Count : Load(typeof(T)).Rows.Cast<T>().Count(filter.Compile()));

    /// <summary>
    /// A throw discards the queued writes, except <see cref="CommitThenThrow"/>, which commits them
    /// and then throws its Inner. Transactions do not nest.
    /// </summary>
    public async Task<TResult> TransactAsync<TResult>(Func<IDataTransaction, Task<TResult>> work, CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var tx = new Transaction(this, clock.Now, session);
            TResult result;
            try { result = await work(tx).ConfigureAwait(false); }
            catch (CommitThenThrow ctt)
            {
                Commit(tx);
                ExceptionDispatchInfo.Throw(ctt.Inner);
                throw;
            }
            Commit(tx);
            return result;
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Drops every loaded collection, so the next read loads the files again (after a restore swapped
    /// the data folder). Waits for a running transaction; never call it from inside one.
    /// </summary>
    public void Reset()
    {
        _gate.Wait();
        try { lock (_tables) _tables.Clear(); }
        finally { _gate.Release(); }
    }

    /// <summary>The [Collection] name, or else the type name in the plural: User → Users, Delivery → Deliveries.</summary>
    static string CollectionName(Type t)
    {
        if (t.GetCustomAttribute<CollectionAttribute>() is { } c) return c.Name;
        var n = t.Name;
        if (n.Length > 1 && n[^1] == 'y' && !"aeiou".Contains(n[^2])) return n[..^1] + "ies";
        return n.EndsWith('s') || n.EndsWith('x') || n.EndsWith("ch") || n.EndsWith("sh") ? n + "es" : n + "s";
    }

    string FileOf(Type t) => Path.Combine(paths.DataDirectory, CollectionName(t) + ".json");

    Table Load(Type t)
    {
        lock (_tables)
        {
            if (_tables.TryGetValue(t, out var table)) return table;
            var file = FileOf(t);
            Entity[] rows;
            try { rows = File.Exists(file) ? (Entity[])JsonSerializer.Deserialize(File.ReadAllBytes(file), t.MakeArrayType(), Options)! : []; }
            catch (Exception ex) { throw new StorageException($"Cannot read {Path.GetFileName(file)}.", ex); }
            return _tables[t] = NewTable([.. rows]);
        }
    }

    static Table NewTable(List<Entity> rows)
    {
        var byId = new Dictionary<Guid, Entity>(rows.Count);
        foreach (var r in rows) byId[r.Id] = r;
        return new Table(rows, byId);
    }

    static Entity Clone(Entity row, Type t) => (Entity)JsonSerializer.Deserialize(JsonSerializer.SerializeToUtf8Bytes(row, t, Options), t, Options)!;

    /// <summary>
    /// Builds each touched collection anew, checks versions (an update must carry the stored
    /// Version; a row gone meanwhile is a conflict too), writes the files, and only then publishes
    /// the new tables and hands Version and the created stamps back to the callers' objects.
    /// </summary>
    void Commit(Transaction tx)
    {
        var staged = new List<(Type Type, Table Table, string File, byte[] Bytes)>();
        var stored = new List<(Entity Caller, Entity Row)>();
        foreach (var (t, changes) in tx.Pending)
        {
            if (changes.Count == 0) continue;
            var old = Load(t);
            var rows = new List<Entity>(old.Rows.Count + changes.Count);
            foreach (var r in old.Rows)
            {
                if (!changes.TryGetValue(r.Id, out var c)) { rows.Add(r); continue; }
                if (c.Row is null) continue;
                if (c.IsNew) throw new InvalidOperationException($"{t.Name} {r.Id} is already stored.");
                if (c.Row.Version != r.Version) throw new ConcurrencyException(t.Name);
                var row = Clone(c.Row, t);
                (row.CreatedAt, row.CreatedBy, row.TerminalId, row.Version) = (r.CreatedAt, r.CreatedBy, r.TerminalId, r.Version + 1);
                rows.Add(row);
                stored.Add((c.Row, row));
            }
            foreach (var (id, c) in changes)
            {
                if (old.ById.ContainsKey(id) || c.Row is null) continue;
                if (!c.IsNew) throw new ConcurrencyException(t.Name);
                var row = Clone(c.Row, t);
                row.Version = 1;
                rows.Add(row);
                stored.Add((c.Row, row));
            }
            var array = Array.CreateInstance(t, rows.Count);
            for (var i = 0; i < rows.Count; i++) array.SetValue(rows[i], i);
            staged.Add((t, NewTable(rows), FileOf(t), JsonSerializer.SerializeToUtf8Bytes(array, t.MakeArrayType(), Options)));
        }
        if (staged.Count == 0) return;

        try
        {
            foreach (var s in staged)
            {
                using var fs = new FileStream(s.File + ".tmp", FileMode.Create, FileAccess.Write, FileShare.None);
                fs.Write(s.Bytes);
                fs.Flush(true);
            }
            foreach (var s in staged) File.Move(s.File + ".tmp", s.File, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Some files may have been moved already: reload from disk on the next read.
            lock (_tables) _tables.Clear();
            throw new StorageException("Cannot write the data files.", ex);
        }
        lock (_tables) foreach (var s in staged) _tables[s.Type] = s.Table;
        foreach (var (caller, row) in stored)
            (caller.CreatedAt, caller.CreatedBy, caller.TerminalId, caller.Version) = (row.CreatedAt, row.CreatedBy, row.TerminalId, row.Version);
    }

    /// <summary>
    /// Reads see the committed rows overlaid with this transaction's own writes. Committed rows are
    /// handed out as copies; rows this transaction wrote are the very objects it was given, so later
    /// changes to them are saved as they stand at commit.
    /// </summary>
    sealed class Transaction(JsonDataStore store, DateTime now, ISessionContext session) : IDataTransaction
    {
        public DateTime Now { get; } = now;

        /// <summary>Queued writes by entity type, one per Id, in the order first written.</summary>
        public Dictionary<Type, OrderedDictionary<Guid, Change>> Pending { get; } = [];

        OrderedDictionary<Guid, Change> Changes(Type t) =>
            Pending.TryGetValue(t, out var c) ? c : Pending[t] = [];

        IEnumerable<(T Row, bool Own)> Visible<T>() where T : Entity
        {
            Pending.TryGetValue(typeof(T), out var changes);
            foreach (var r in store.Load(typeof(T)).Rows)
            {
                if (changes is null || !changes.TryGetValue(r.Id, out var c)) yield return ((T)r, false);
                else if (c.Row is not null) yield return ((T)c.Row, true);
            }
            if (changes is not null)
                foreach (var c in changes.Values)
                    if (c.IsNew) yield return ((T)c.Row!, true);
        }

        public Task<List<T>> QueryAsync<T>(Expression<Func<T, bool>>? filter = null) where T : Entity
        {
            var f = filter?.Compile() ?? (_ => true);
            return Task.FromResult(Visible<T>().Where(v => f(v.Row)).Select(v => v.Own ? v.Row : Json.Clone(v.Row)).ToList());
        }

        public Task<T?> GetAsync<T>(Guid id) where T : Entity
        {
            if (Pending.TryGetValue(typeof(T), out var changes) && changes.TryGetValue(id, out var c)) return Task.FromResult((T?)c.Row);
            return Task.FromResult(store.Load(typeof(T)).ById.TryGetValue(id, out var row) ? Json.Clone((T)row) : null);
        }

        public Task<bool> AnyAsync<T>(Expression<Func<T, bool>> filter) where T : Entity
        {
            var f = filter.Compile();
            return Task.FromResult(Visible<T>().Any(v => f(v.Row)));
        }

        /// <summary>Stamps Id (when empty), CreatedAt (when unset), CreatedBy and TerminalId (when null).</summary>
        public void Insert<T>(T entity) where T : Entity
        {
            if (entity.Id == Guid.Empty) entity.Id = Guid.NewGuid();
            if (entity.CreatedAt == default) entity.CreatedAt = Now;
            entity.CreatedBy ??= session.Current?.UserId;
            if (entity.TerminalId is null && session.TerminalId != Guid.Empty) entity.TerminalId = session.TerminalId;
            Changes(entity.GetType())[entity.Id] = new Change(entity, true);
        }

        /// <summary>An update of a row inserted in this transaction stays an insert.</summary>
        public void Update<T>(T entity) where T : Entity
        {
            var changes = Changes(entity.GetType());
            var isNew = changes.TryGetValue(entity.Id, out var c) && c.IsNew;
            if (!isNew) (entity.UpdatedAt, entity.UpdatedBy) = (Now, session.Current?.UserId);
            changes[entity.Id] = new Change(entity, isNew);
        }

        /// <summary>Deleting a row inserted in this transaction just drops the insert.</summary>
        public void Delete<T>(T entity) where T : Entity
        {
            var changes = Changes(entity.GetType());
            if (changes.TryGetValue(entity.Id, out var c) && c.IsNew) changes.Remove(entity.Id);
            else changes[entity.Id] = new Change(null, false);
        }
    }
}
