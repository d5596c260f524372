/*
 * Reads go straight through the store, while every write goes through the transaction object
 * handed to the callback passed to TransactAsync. The extension class adds a TransactAsync
 * overload for callbacks with no result. It also adds required-fetch helpers that turn a missing
 * row into a NotFoundException named after the entity type, and a first-match query inside a
 * transaction. Filters are expression trees, so a backend can translate them instead of running
 * them in memory.
 */
using System.Linq.Expressions;
using GalreVik.Domain.Common;
using GalreVik.Domain.Security;

namespace GalreVik.Application.Abstractions;

/// <summary>
/// Storage boundary. Application code never touches memory or SQL directly and
/// never sees DbContext, so every backend (SQLite today, PostgreSQL/MySQL without
/// a code rewrite — spec §4) can implement this one interface.
/// </summary>
public interface IDataStore
{
    /// <param name="filter">A strongly typed C# expression (MVVM-01 §43); providers translate it. Untyped LINQ delegates fail compilation.</param>
    Task<List<T>> QueryAsync<T>(Expression<Func<T, bool>>? filter = null, CancellationToken ct = default) where T : Entity;
    Task<T?> GetAsync<T>(Guid id, CancellationToken ct = default) where T : Entity;
    /// <summary>
    /// A null filter counts every row of the entity type.
    /// </summary>
    Task<int> CountAsync<T>(Expression<Func<T, bool>>? filter = null, CancellationToken ct = default) where T : Entity;

    /// <summary>
    /// Runs <paramref name="work"/> inside one database transaction. Inserts,
    /// updates and deletes are buffered in the transaction and only touch the
    /// database when <paramref name="work"/> returns; returning commits them,
    /// throwing rolls everything back. This is what makes a sale atomic across
    /// drawer + stock + folio + audit (spec §6, §7).
    /// </summary>
    Task<TResult> TransactAsync<TResult>(Func<IDataTransaction, Task<TResult>> work, CancellationToken ct = default);
}

/// <summary>
/// Handle given to a TransactAsync callback; Insert, Update and Delete are synchronous because they
/// only queue changes until the callback returns.
/// </summary>
public interface IDataTransaction
{
    /// <summary>
    /// Transaction-scoped time, available inside the callback without an injected clock.
    /// </summary>
    DateTime Now { get; }

    Task<List<T>> QueryAsync<T>(Expression<Func<T, bool>>? filter = null) where T : Entity;
    Task<T?> GetAsync<T>(Guid id) where T : Entity;
    /// <summary>
    /// Unlike QueryAsync, the filter is required here.
    /// </summary>
    Task<bool> AnyAsync<T>(Expression<Func<T, bool>> filter) where T : Entity;

    void Insert<T>(T entity) where T : Entity;
    void Update<T>(T entity) where T : Entity;
    void Delete<T>(T entity) where T : Entity;
}

public static class DataStoreExtensions
{
    /// <summary>
    /// Wraps a callback that has no result so it returns true, letting the generic overload do the
    /// commit or rollback; the bool is discarded.
    /// </summary>
    public static Task TransactAsync(this IDataStore store, Func<IDataTransaction, Task> work, CancellationToken ct = default) =>
        store.TransactAsync(async tx => { await work(tx); return true; }, ct);

    /// <summary>
    /// Turns a missing row into an exception carrying only the type name, so
    /// GetRequiredAsync&lt;Customer&gt; with an unknown id throws with "Customer" and callers never
    /// handle null.
    /// </summary>
    public static async Task<T> GetRequiredAsync<T>(this IDataTransaction tx, Guid id) where T : Entity =>
        await tx.GetAsync<T>(id) ?? throw new GalreVik.Domain.Common.NotFoundException(typeof(T).Name);

    /// <summary>
    /// Same contract as the transaction overload, but reads through the store outside any
    /// transaction.
    /// </summary>
    public static async Task<T> GetRequiredAsync<T>(this IDataStore store, Guid id) where T : Entity =>
        await store.GetAsync<T>(id) ?? throw new GalreVik.Domain.Common.NotFoundException(typeof(T).Name);

    /// <summary>
    /// Loads every match and then takes the first, so the result follows whatever order the
    /// provider returns.
    /// </summary>
    public static async Task<T?> FirstOrDefaultAsync<T>(this IDataTransaction tx, Expression<Func<T, bool>> filter) where T : Entity =>
        (await tx.QueryAsync(filter)).FirstOrDefault();
}

public sealed class CommitThenThrow(Exception inner) : Exception(inner.Message, inner)
{
    public Exception Inner { get; } = inner;
}
