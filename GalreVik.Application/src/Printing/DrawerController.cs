/*
 * Opens the terminal's cash drawer for a sale, for a manual open with a reason, or for a
 * permission-checked hardware test, and reports the drawer's state. Every path starts in
 * ConfigAsync, which loads the session's terminal and, if it names one, the drawer printer.
 * OpenAsync then either refuses or hands both to the drawer service. Manual opens and tests leave
 * a shift record or an audit entry before the drawer is touched.
 */
using GalreVik.Application.Common;
using GalreVik.Application.Hardware;
using GalreVik.Application.Security;
using GalreVik.Application.Cash;
using GalreVik.Domain.Devices;
using GalreVik.Domain.Orders;

namespace GalreVik.Application.Printing;

/// <summary>Opens the configured cash drawer, recording a reason and audit trail.</summary>
public sealed class DrawerController : IDrawerController
{
    private readonly ServiceCore _core;
    private readonly ICashDrawerService _drawer;
    private readonly IShiftService _shifts;

    public DrawerController(ServiceCore core, ICashDrawerService drawer, IShiftService shifts)
    {
        _core = core;
        _drawer = drawer;
        _shifts = shifts;
    }

    /// <summary>The terminal and its drawer printer, when a drawer is configured.</summary>
    private async Task<(Terminal? Terminal, PrinterDevice? Drawer)> ConfigAsync()
    {
        var terminal = await _core.Store.GetAsync<Terminal>(_core.Session.TerminalId);
        // A terminal with no DrawerPrinterId still comes back, paired with a null drawer, so
        // callers decide for themselves whether a printer is needed.
        PrinterDevice? drawer = terminal?.DrawerPrinterId is { } id
            ? await _core.Store.GetAsync<PrinterDevice>(id)
            : null;
        return (terminal, drawer);
    }

    private async Task<OutputResult> OpenAsync(CancellationToken ct)
    {
        var (terminal, drawer) = await ConfigAsync();
        // With no terminal, or a connection of None, the drawer service is never called and a
        // not-configured result is returned instead.
        if (terminal is null || terminal.DrawerConnection == DrawerConnection.None)
            return OutputResult.NotConfigured("Err.Drawer.NotConfigured");

        var result = await _drawer.OpenAsync(terminal, drawer, ct);
        // A failed open is only logged and returned as a result, never thrown, so callers such as
        // checkout get an outcome to report.
        if (!result.Success)
            _core.Log.Warn("Cash drawer did not open", new { result.ErrorKey, result.Detail });
        return OutputResult.From(result);
    }

    /// <inheritdoc />
    public Task<OutputResult> OpenForTransactionAsync(CancellationToken ct = default)
        => OpenAsync(ct);

    /// <inheritdoc />
    public async Task<OutputResult> OpenManualAsync(string reason, ApprovalToken? approval = null,
                                                    CancellationToken ct = default)
    {
        // The shift record is written before the open, so the reason is kept even when the drawer
        // then fails or turns out not to be configured.
        await _shifts.RecordManualDrawerOpenAsync(reason, approval, ct);
        return await OpenAsync(ct);
    }

    /// <inheritdoc />
    public async Task<OutputResult> TestAsync(CancellationToken ct = default)
    {
        _core.Auth.Demand("hardware.manage");
        // The audit entry is written after the permission demand and before the open, so a test is
        // recorded whatever the drawer does.
        await _core.Audit.WriteAsync(new Audit.AuditEntry("ManualDrawerOpen")
        {
            Description = "hardware test",
            Reason = "test",
        }, ct);
        return await OpenAsync(ct);
    }

    /// <inheritdoc />
    public async Task<DeviceStatus> GetStatusAsync(CancellationToken ct = default)
    {
        var (terminal, drawer) = await ConfigAsync();
        // Unlike OpenAsync, this does not check for a connection of None; such a terminal is still
        // passed to CheckAsync.
        if (terminal is null)
            return new DeviceStatus(DeviceState.NotConfigured, null);
        return await _drawer.CheckAsync(terminal, drawer, ct);
    }
}
