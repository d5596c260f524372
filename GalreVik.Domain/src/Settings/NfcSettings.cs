/*
 * How the NFC card reader is reached: its mode (off by default), the PC/SC reader to use (null
 * takes the first one found) and, for a keyboard-wedge reader, the shortest input taken as a card.
 */
namespace GalreVik.Domain.Settings;

public sealed class NfcSettings : ISettingsSection
{
    public NfcReaderMode Mode { get; set; } = NfcReaderMode.Disabled;
    public string? PcScReaderName { get; set; }
    /// <summary>4–32; input shorter than 4 is never taken.</summary>
    public int KeyboardMinLength { get; set; } = 8;
}
