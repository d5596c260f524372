/*
 * Puts the hardware contract into practice on top of ServiceCore, which supplies the store,
 * session, authorization and audit. Each save follows the same path: demand "hardware.manage",
 * validate, then run one store transaction that writes the record and its audit entry together.
 * The session's terminal binding is shared state. EnsureTerminalAsync sets it at bootstrap,
 * SaveTerminalAsync refreshes it, and GetTerminalAsync reads it.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GalreVik.Application.Abstractions;
using GalreVik.Application.Audit;
using GalreVik.Application.Common;
using GalreVik.Domain.Common;
using GalreVik.Domain.Devices;

namespace GalreVik.Application.Printing;

public sealed class HardwareConfigService : IHardwareConfigService
{
    private readonly ServiceCore _core;
    public HardwareConfigService(ServiceCore core) => _core = core;

    /// <summary>
    /// Looks up the terminal bound to the session. A missing record becomes
    /// BusinessException("Err.Terminal.Missing") rather than a null result.
    /// </summary>
    public async Task<Terminal> GetTerminalAsync(CancellationToken ct = default)
        => await _core.Store.GetAsync<Terminal>(_core.Session.TerminalId, ct)
           ?? throw new BusinessException("Err.Terminal.Missing");

    public async Task<List<Terminal>> GetTerminalsAsync(CancellationToken ct = default)
        => (await _core.Store.QueryAsync<Terminal>(ct: ct)).OrderBy(t => t.Code).ToList();

    public async Task<Terminal> SaveTerminalAsync(Terminal terminal, CancellationToken ct = default)
    {
        // The permission check runs before validation, so an unauthorized caller never gets
        // validation feedback.
        _core.Auth.Demand("hardware.manage");
        if (string.IsNullOrWhiteSpace(terminal.Name)) throw new BusinessException("Err.Required", "Name");

        await _core.Store.TransactAsync(async tx =>
        {
            // The stored record is needed for two things. Its Version overwrites the incoming one,
            // and it serves as the audit's Before snapshot.
            var current = await tx.GetRequiredAsync<Terminal>(terminal.Id);
            terminal.Version = current.Version;
            tx.Update(terminal);

            // The audit entry is written inside the same transaction as the update, so the change
            // and its log entry are committed together.
            await _core.Audit.WriteAsync(tx, new AuditEntry("HardwareChange")
            {
                EntityType = nameof(Terminal), EntityId = terminal.Id, EntityRef = terminal.Name,
                Before = Json.Serialize(current), After = Json.Serialize(terminal),
            });
        }, ct);

        // Refresh the session if we just edited THIS station.
        if (terminal.Id == _core.Session.TerminalId)
            _core.Session.SetTerminal(terminal.Id, terminal.Name);

        return terminal;
    }

    public async Task<List<PrinterDevice>> GetPrintersAsync(CancellationToken ct = default)
        => (await _core.Store.QueryAsync<PrinterDevice>(ct: ct)).OrderBy(p => p.Role).ThenBy(p => p.Name).ToList();

    public async Task<PrinterDevice> SavePrinterAsync(PrinterDevice printer, CancellationToken ct = default)
    {
        _core.Auth.Demand("hardware.manage");
        if (string.IsNullOrWhiteSpace(printer.Name)) throw new BusinessException("Err.Required", "Name");
        // Spooled and passthrough connections need a Windows printer name. NetworkRaw needs a host
        // and a port between 1 and 65535, so port 0 is rejected.
        if (printer.Connection is PrinterConnection.WindowsDriver or PrinterConnection.WindowsRawEscPos
            && string.IsNullOrWhiteSpace(printer.WindowsPrinterName))
            throw new BusinessException("Err.Printer.WindowsName");
        if (printer.Connection == PrinterConnection.NetworkEscPos
            && (string.IsNullOrWhiteSpace(printer.Host) || printer.Port is < 1 or > 65535))
            throw new BusinessException("Err.Printer.Network");
        if (printer.PaperWidthMm is < 40 or > 230) throw new BusinessException("Err.Printer.Width");
        // This runs after the width check, so the width is already between 40 and 230. An
        // out-of-range DotsPerLine is replaced rather than rejected. For example, 58 mm gives 384
        // and 80 mm gives 576.
        if (printer.DotsPerLine is < 200 or > 1300)
            printer.DotsPerLine = printer.PaperWidthMm is <= 58 ? 384 : 576;

        await _core.Store.TransactAsync(async tx =>
        {
            // This is an upsert keyed on Id. An insert is audited with a null Before, and an
            // update keeps the stored Version.
            var existing = await tx.GetAsync<PrinterDevice>(printer.Id);
            if (existing is null) tx.Insert(printer);
            else { printer.Version = existing.Version; tx.Update(printer); }

            await _core.Audit.WriteAsync(tx, new AuditEntry("HardwareChange")
            {
                EntityType = nameof(PrinterDevice), EntityId = printer.Id, EntityRef = printer.Name,
                Before = existing is null ? null : Json.Serialize(existing), After = Json.Serialize(printer),
            });
        }, ct);
        return printer;
    }

    public async Task<Terminal> EnsureTerminalAsync(System.Guid terminalId, string machineName, CancellationToken ct = default)
    {
        // Lookup, creation and the LastSeenAt stamp all run in one transaction. Because of this, a
        // new terminal and its printer are inserted together.
        var terminal = await _core.Store.TransactAsync(async tx =>
        {
            var t = await tx.GetAsync<Terminal>(terminalId);
            if (t is null)
            {
                // The existing terminal count numbers the new one. With two existing terminals,
                // Code becomes "T03" and a blank machineName gives "POS 3".
                var count = (await tx.QueryAsync<Terminal>()).Count;
                var receipt = new PrinterDevice
                {
                    Name = "طابعة الفواتير · Receipt printer", Role = PrinterRole.Receipt,
                    Connection = PrinterConnection.WindowsRawEscPos,
                };
                tx.Insert(receipt);

                // One receipt printer serves as both the receipt printer and the cash-drawer
                // driver.
                t = new Terminal
                {
                    Id = terminalId,
                    Code = $"T{count + 1:00}",
                    Name = string.IsNullOrWhiteSpace(machineName) ? $"POS {count + 1}" : machineName,
                    ReceiptPrinterId = receipt.Id,
                    DrawerConnection = DrawerConnection.ViaReceiptPrinter,
                    DrawerPrinterId = receipt.Id,
                };
                tx.Insert(t);
            }

            // Every call stamps LastSeenAt, whether the terminal is new or already existed.
            t.LastSeenAt = tx.Now;
            tx.Update(t);
            return t;
        }, ct);

        // The session is bound only after the transaction has returned the terminal.
        _core.Session.SetTerminal(terminal.Id, terminal.Name);
        return terminal;
    }
}
