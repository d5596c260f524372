/*
 * Declares the dine-in floor. Areas and tables are listed and saved. GetMapAsync joins each table
 * with its active order for the floor view. The other calls change one table's status, waiter or
 * notes. Layout moves are saved together through SaveLayoutAsync, not one SaveTableAsync per
 * table.
 */
using GalreVik.Domain.Tables;

namespace GalreVik.Application.Tables;

/// <summary>
/// Tables and sections (DATABASE §4, DEVIATIONS §11): the dine-in floor. The table row is navigation;
/// the order is the money record, linked by the itemized <c>originating_table_id</c> occupancy claim.
/// Layout edits persist in place; a table can only be disabled/deleted when empty.
/// </summary>
public interface ITableService
{
    Task<List<TableArea>> GetAreasAsync(CancellationToken ct = default);
    Task<TableArea> SaveAreaAsync(TableArea area, CancellationToken ct = default);

    /// <summary>
    /// includeInactive defaults to false here, while the inventory item and supplier lists default
    /// it to true.
    /// </summary>
    Task<List<DiningTable>> GetTablesAsync(bool includeInactive = false, CancellationToken ct = default);

    /// <summary>The floor view model: tables + their active order (number, waiter name, open total).</summary>
    Task<List<TableView>> GetMapAsync(CancellationToken ct = default);

    /// <summary>
    /// Saves one table's own fields. Batched position changes go through SaveLayoutAsync.
    /// </summary>
    Task<DiningTable> SaveTableAsync(DiningTable table, CancellationToken ct = default);

    /// <summary>Persist a moved layout: updates each table's section/x/y in one transaction.
    /// The in-place layout-edit persistence policy.</summary>
    Task SaveLayoutAsync(IReadOnlyList<DiningTable> tables, CancellationToken ct = default);

    /// <summary>Walk a table back to free (an active order defers the release to completion/void).</summary>
    Task SetStatusAsync(Guid tableId, TableStatus status, string? note = null, CancellationToken ct = default);

    /// <summary>Optionally assign (or clear, with null) a table's responsible waiter (DEVIATIONS §11).</summary>
    Task AssignWaiterAsync(Guid tableId, Guid? waiterId, CancellationToken ct = default);

    /// <summary>Manager note for cleaning/guest-waiting; empty -> null (DEVIATIONS §11).</summary>
    Task SetNotesAsync(Guid tableId, string? notes, CancellationToken ct = default);
}
