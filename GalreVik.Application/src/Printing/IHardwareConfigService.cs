/*
 * Defines the hardware-configuration contract. Callers read and save terminal and printer records,
 * and resolve the terminal bound to the current session. On first launch, EnsureTerminalAsync must
 * run before GetTerminalAsync, because the session only gets a terminal once bootstrap has bound
 * it.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using GalreVik.Application.Abstractions;
using GalreVik.Application.Audit;
using GalreVik.Domain.Common;
using GalreVik.Domain.Devices;

namespace GalreVik.Application.Printing;

/// <summary>Hardware configuration & this-station resolution.</summary>
public interface IHardwareConfigService
{
    /// <summary>The Terminal of the current session.
    /// Throws BusinessException(Err.Terminal.Missing) if bootstrap hasn't run.</summary>
    Task<Terminal> GetTerminalAsync(CancellationToken ct = default);

    /// <summary>
    /// Returns every terminal, ordered by Code in the shown implementation.
    /// </summary>
    Task<List<Terminal>> GetTerminalsAsync(CancellationToken ct = default);
    /// <summary>
    /// Saves an existing terminal only, and audits the change.
    /// </summary>
    Task<Terminal> SaveTerminalAsync(Terminal terminal, CancellationToken ct = default);

    Task<List<PrinterDevice>> GetPrintersAsync(CancellationToken ct = default);
    /// <summary>
    /// Validates and then inserts or updates a printer.
    /// </summary>
    Task<PrinterDevice> SavePrinterAsync(PrinterDevice printer, CancellationToken ct = default);

    /// <summary>First-launch bootstrap: ensures a Terminal record exists for this machine.
    /// New terminals get a new receipt printer that also drives the cash drawer.</summary>
    Task<Terminal> EnsureTerminalAsync(System.Guid terminalId, string machineName, CancellationToken ct = default);
}
