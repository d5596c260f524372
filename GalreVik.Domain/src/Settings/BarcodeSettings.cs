/*
 * Keyboard-wedge barcode scanner detection: whether it is on (off until set up, since a scan
 * burst's keystrokes are taken from the focused field), an optional prefix the scanner sends and
 * that is stripped, the shortest code, and the longest gap between a burst's keystrokes.
 */
namespace GalreVik.Domain.Settings;

public sealed class BarcodeSettings : ISettingsSection
{
    public bool Enabled { get; set; }
    public string? Prefix { get; set; }
    /// <summary>2–64.</summary>
    public int MinLength { get; set; } = 4;
    /// <summary>15–500 ms.</summary>
    public int MaxKeyIntervalMs { get; set; } = 50;
}
