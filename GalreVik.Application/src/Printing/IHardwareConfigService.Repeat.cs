/*
 * Declares how this machine is bound to a terminal and how the printer list is kept. A null from
 * GetTerminalAsync means the machine runs in cash-only mode. SaveTerminalAsync and
 * EnsureTerminalAsync both write the terminal id to the machine-global reference and to the
 * SystemSettings key and bind the running app, which keeps the two keys equal. EnsureTerminalAsync
 * is for a machine where no terminal is configured anywhere.
 */
using GalreVik.Domain.Devices;

namespace GalreVik.Application.Printing;

/// <summary>
/// Per-machine terminal pairing and printer registry (DEVIATIONS §12). The configured
/// terminal identity lives in TWO keys mirroring the connection policy: the machine-global
/// <see cref="MachineTerminalReference"/> (sticky across version folders — C-10) and the version
/// database's <c>SystemSettings</c> key; login selection is strictly that profile's enabled staff that
/// completed terminal initialization.
/// </summary>
public interface IHardwareConfigService
{
    /// <summary>The configured terminal pairing, or null when this machine is unpaired (cash-only mode).</summary>
    Task<Terminal?> GetTerminalAsync(CancellationToken ct = default);

    /// <summary>
    /// Returns the terminal list, unlike GetTerminalAsync, which returns this machine's single
    /// pairing.
    /// </summary>
    Task<List<Terminal>> GetTerminalsAsync(CancellationToken ct = default);

    /// <summary>Create or update the terminal, persist its id into both key surfaces
    /// (machine-global reference + this version's <c>SystemSettings</c>), and bind the running app to it.</summary>
    Task<Terminal> SaveTerminalAsync(Terminal terminal, CancellationToken ct = default);

    /// <summary>
    /// Reads the printer list. Changes go through SavePrinterAsync so that only one printer stays
    /// the drawer printer.
    /// </summary>
    Task<List<PrinterDevice>> GetPrintersAsync(CancellationToken ct = default);

    /// <summary>Create or update a printer, keeping the single-drawer-printer rule (new/updated primary
    /// printer demotes the others).</summary>
    Task<PrinterDevice> SavePrinterAsync(PrinterDevice printer, CancellationToken ct = default);

    /// <summary>First-machine convenience when NO terminal is configured anywhere: creates a default
    /// Front Counter/Main Counter pairing on the shared database, both config keys, and binding. Calling
    /// this when a terminal IS bound is a <c>TerminalLocked</c> denial — the manual profile is
    /// ignored anyway and silently hijacking the bound id would leak the next login cross-screen.</summary>
    Task<Terminal> EnsureTerminalAsync(Guid terminalId, string machineName, CancellationToken ct = default);
}
