/*
 * Scanner detection fed by the host's key handling: each character and Enter arrives with a
 * millisecond timestamp supplied by the caller, and the return value says whether to swallow the
 * key. A completed burst raises Scanned. Configure supplies the timing and length limits.
 */
using GalreVik.Domain.Settings;

namespace GalreVik.Application.Hardware;

/// <summary>
/// Keyboard-wedge barcode scanner support (spec §21.2): the reader types the
/// code quickly followed by Enter. We detect that burst — characters arriving
/// within <see cref="BarcodeSettings.CharIntervalMs"/> of each other, terminated
/// by Enter with at least <see cref="BarcodeSettings.MinLength"/> characters —
/// and surface a "Scanned" event carrying the code, regardless of which control
/// currently has focus. A slow, human typist never trips it.
/// </summary>
public interface IBarcodeScannerService
{
    /// <summary>Raised with the completed code when a scanner burst ends.</summary>
    event EventHandler<string> Scanned;

    void Configure(BarcodeSettings settings);

    /// <summary>Feeds one keystroke. Returns true if the keystroke should be suppressed because it is part of a scanner burst.</summary>
    bool ProcessCharacter(char c, long timestampMs);

    /// <summary>Feeds the Enter key. Returns true if it terminated a scanner burst (and should be suppressed).</summary>
    bool ProcessEnter(long timestampMs);

    void Reset();
}
