/*
 * Manages dining areas and tables through a shared ServiceCore, which supplies the store,
 * permission checks, audit and events. Each write first demands a permission. It then does its
 * reads, checks, updates and audit entry inside one store transaction, and publishes TablesChanged
 * only after TransactAsync returns. The map joins active tables with orders that are Open or
 * OnHold and reference at least one table. A table with such an order can't be deactivated or have
 * its status changed here.
 */
using System.Linq.Expressions;
using GalreVik.Application.Abstractions;
using GalreVik.Application.Common;
using GalreVik.Application.Audit;
using GalreVik.Domain.Common;
using GalreVik.Domain.Orders;
using GalreVik.Domain.Tables;
using GalreVik.Domain.Security;

namespace GalreVik.Application.Tables;

/// <summary>
/// Order is the earliest-created open order on the table and OpenOrders counts all of them; an
/// order spanning several tables is counted on each.
/// </summary>
public sealed record TableView(DiningTable Table, Order? Order, int OpenOrders);

public sealed class TableService : ITableService
{
    private readonly ServiceCore _core;
    public TableService(ServiceCore core) => _core = core;

    public async Task<List<TableArea>> GetAreasAsync(CancellationToken ct = default) =>
        (await _core.Store.QueryAsync<TableArea>(ct: ct)).OrderBy(a => a.DisplayOrder).ThenBy(a => a.NameEn).ToList();

    public async Task<TableArea> SaveAreaAsync(TableArea area, CancellationToken ct = default)
    {
        _core.Auth.Demand("tables.manage");
        // A name in either language is enough; only both blank is rejected.
        if (string.IsNullOrWhiteSpace(area.NameEn) && string.IsNullOrWhiteSpace(area.NameAr))
            throw new BusinessException("Err.Required", "Name");

        await _core.Store.TransactAsync(async tx =>
        {
            var existing = await tx.GetAsync<TableArea>(area.Id);
            // Upsert by Id: an existing row passes its stored Version to the incoming object
            // before Update, otherwise the area is inserted.
            if (existing is not null) { area.Version = existing.Version; tx.Update(area); }
            else tx.Insert(area);
            // The audit entry goes through the same transaction as the change it records.
            await _core.Audit.WriteAsync(tx, new AuditEntry("MasterDataChange")
            {
                EntityType = nameof(TableArea), EntityId = area.Id, EntityRef = area.NameEn
            });
        }, ct);
        // If the transaction throws, this line is not reached and no event is sent.
        _core.Events.Publish(new TablesChanged());
        return area;
    }

    public async Task<List<DiningTable>> GetTablesAsync(bool includeInactive = false, CancellationToken ct = default) =>
        (await _core.Store.QueryAsync<DiningTable>(t => includeInactive || t.IsActive, ct))
        .OrderBy(t => t.Name.Length).ThenBy(t => t.Name).ToList();

    public async Task<List<TableView>> GetMapAsync(CancellationToken ct = default)
    {
        _core.Auth.Demand("tables.view");
        // Inactive tables never appear on the map.
        var tables = await GetTablesAsync(false, ct);
        var open = await _core.Store.QueryAsync<Order>(
            o => o.TableIds.Count > 0 && (o.Status == OrderStatus.Open || o.Status == OrderStatus.Held), ct);
        return tables.Select(t =>
        {
            var orders = open.Where(o => o.TableIds.Contains(t.Id)).OrderBy(o => o.CreatedAt).ToList();
            return new TableView(t, orders.FirstOrDefault(), orders.Count);
        }).ToList();
    }

    public async Task<DiningTable> SaveTableAsync(DiningTable table, CancellationToken ct = default)
    {
        _core.Auth.Demand("tables.manage");
        if (string.IsNullOrWhiteSpace(table.Name))
            throw new BusinessException("Err.Required", "Name");
        // Seats must be between 1 and 100 inclusive.
        if (table.Seats is < 1 or > 100)
            throw new BusinessException("Err.Table.Seats");
        // The name is trimmed before the duplicate check, so " T1 " collides with an existing
        // "T1".
        table.Name = table.Name.Trim();

        await _core.Store.TransactAsync(async tx =>
        {
            if (await tx.GetAsync<TableArea>(table.AreaId) is null)
                throw new BusinessException("Err.Table.AreaRequired");
            // The check is case-insensitive and looks only at other active tables, so an inactive
            // table may share the name.
            if (await tx.AnyAsync<DiningTable>(t => t.Id != table.Id && t.IsActive && t.Name.ToLower() == table.Name.ToLower()))
                throw new BusinessException("Err.Table.Duplicate", table.Name);

            var existing = await tx.GetAsync<DiningTable>(table.Id);
            if (existing is null)
                tx.Insert(table);
            else
            {
                // Deactivation is refused while an open order uses the table; new tables skip this
                // check.
                if (!table.IsActive && await HasOpenOrderAsync(tx, table.Id))
                    throw new BusinessException("Err.Table.HasOrder");
                table.Version = existing.Version;
                table.Status = existing.Status;          // status is owned by set-status, not the editor
                tx.Update(table);
            }
            await _core.Audit.WriteAsync(tx, new AuditEntry("MasterDataChange")
            {
                EntityType = nameof(DiningTable), EntityId = table.Id, EntityRef = table.Name
            });
        }, ct);
        _core.Events.Publish(new TablesChanged());
        return table;
    }

    /// Bulk layout save from the floor-plan editor.
    public async Task SaveLayoutAsync(IReadOnlyList<DiningTable> tables, CancellationToken ct = default)
    {
        _core.Auth.Demand("tables.manage");
        await _core.Store.TransactAsync(async tx =>
        {
            foreach (var t in tables)
            {
                // Only position, size and area are copied from each incoming table; its other
                // fields are ignored, and an Id with no stored table stops the loop.
                var x = await tx.GetRequiredAsync<DiningTable>(t.Id);
                // Coordinates are floored at 0 and sizes clamped to 60..400, so X -20 becomes 0,
                // Width 30 becomes 60 and Width 500 becomes 400.
                x.X = Math.Max(0, t.X); x.Y = Math.Max(0, t.Y);
                x.Width = Math.Clamp(t.Width, 60, 400); x.Height = Math.Clamp(t.Height, 60, 400);
                // Unlike SaveTableAsync, the area is not checked to exist.
                x.AreaId = t.AreaId;
                tx.Update(x);
            }
        }, ct);
        _core.Events.Publish(new TablesChanged());
    }

    public async Task SetStatusAsync(Guid tableId, TableStatus status, string? note = null, CancellationToken ct = default)
    {
        _core.Auth.Demand("tables.view");
        // Occupied can never be chosen through this method.
        if (status == TableStatus.Occupied)
            throw new BusinessException("Err.Table.OccupiedByOrder");
        // OutOfService needs tables.manage on top of tables.view.
        if (status == TableStatus.OutOfService)
            _core.Auth.Demand("tables.manage");
        await _core.Store.TransactAsync(async tx =>
        {
            var t = await tx.GetRequiredAsync<DiningTable>(tableId);
            // Any open order blocks every status change, including a change back to a free status.
            if (await HasOpenOrderAsync(tx, tableId))
                throw new BusinessException("Err.Table.HasOrder");
            t.Status = status;
            t.StatusChangedAt = tx.Now;
            // The note is kept only as the reservation name; every other status clears both
            // reservation fields.
            if (status == TableStatus.Reserved) { t.ReservedFor = note; t.ReservedAt = tx.Now; }
            else { t.ReservedFor = null; t.ReservedAt = null; }
            tx.Update(t);
        }, ct);
        _core.Events.Publish(new TablesChanged());
    }

    public async Task AssignWaiterAsync(Guid tableId, Guid? waiterId, CancellationToken ct = default)
    {
        _core.Auth.Demand("tables.view");
        await _core.Store.TransactAsync(async tx =>
        {
            var t = await tx.GetRequiredAsync<DiningTable>(tableId);
            // A null waiterId unassigns the waiter; a non-null id must match a stored User.
            var waiter = waiterId is null ? null : await tx.GetRequiredAsync<User>(waiterId.Value);
            t.WaiterId = waiter?.Id;
            t.WaiterName = waiter?.FullName;
            tx.Update(t);
            // propagate to the live order at this table
            foreach (var o in await tx.QueryAsync<Order>(o => o.TableIds.Contains(tableId)
                                                              && (o.Status == OrderStatus.Open || o.Status == OrderStatus.Held)))
            {
                o.WaiterId = waiter?.Id;
                o.WaiterName = waiter?.FullName;
                tx.Update(o);
            }
        }, ct);
        _core.Events.Publish(new TablesChanged());
    }

    public async Task SetNotesAsync(Guid tableId, string? notes, CancellationToken ct = default)
    {
        _core.Auth.Demand("tables.view");
        await _core.Store.TransactAsync(async tx =>
        {
            var t = await tx.GetRequiredAsync<DiningTable>(tableId);
            // Blank notes are stored as null and other notes are trimmed.
            t.Notes = string.IsNullOrWhiteSpace(notes) ? null : notes.Trim();
            tx.Update(t);
        }, ct);
        _core.Events.Publish(new TablesChanged());
    }

    /// <summary>
    /// Runs inside the caller's transaction, so the check sees the same state the caller then
    /// writes to.
    /// </summary>
    internal static Task<bool> HasOpenOrderAsync(IDataTransaction tx, Guid tableId) =>
        tx.AnyAsync<Order>(o => o.TableIds.Contains(tableId)
                                && (o.Status == OrderStatus.Open || o.Status == OrderStatus.Held));
}
