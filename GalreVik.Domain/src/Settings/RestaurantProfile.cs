/*
 * The restaurant's own details, printed on receipts and shown on screens and the QR menu. The
 * names are filled in by first-run setup; the other details are optional. LogoFile is a file name
 * in the images folder; null means no logo.
 */
namespace GalreVik.Domain.Settings;

public sealed class RestaurantProfile : ISettingsSection
{
    public string NameEn { get; set; } = "";
    public string NameAr { get; set; } = "";
    public string? AddressEn { get; set; }
    public string? AddressAr { get; set; }
    public string? Phone { get; set; }
    public string? Email { get; set; }
    public string? Website { get; set; }
    public string? TaxNumber { get; set; }
    public string? CommercialRegistration { get; set; }
    public string? LogoFile { get; set; }
}
