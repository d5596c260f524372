namespace GalreVik.Application.Hardware;

/// <summary>
/// Arguments for an NFC card-scanned hardware event.
/// </summary>
public sealed class NfcCardScannedEventArgs(string uid, string source) : EventArgs
{
    /// <summary>Normalized card UID.</summary>
    public string Uid { get; } = uid;

    /// <summary>Driver/source tag.</summary>
    public string Source { get; } = source;
}
