namespace GalreVik.Application.Menu;

/// <summary>
/// Cashier-facing QR export of the POS menu (menu item addendum): one
/// <c>menu-barcodes-YYYY-MM-DD.txt</c>, one <c>qr-menu-YYYY-MM-DD.html</c> (QRCoder payloads + PNG
/// fallback, codes compressed to local multipliers when possible), and — only when needed — a compact
/// <c>index.html</c> PLU lookup page. Codes are 000–999 in generation order; stale exports are deleted.
/// </summary>
public interface IQrMenuService
{
    /// <summary>Writes the three files into <paramref name="folder"/> (created if missing).</summary>
    Task<QrMenuExport> ExportAsync(string folder, CancellationToken ct = default);
}
