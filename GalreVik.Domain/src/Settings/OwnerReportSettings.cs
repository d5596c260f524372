/*
 * Where the owner's end-of-day report goes: a WhatsApp number (digits kept) and/or e-mail through
 * an SMTP server. Mail is off by default; the port defaults to 587 with TLS. The SMTP password is
 * stored only in protected form; null means none is stored.
 */
namespace GalreVik.Domain.Settings;

public sealed class OwnerReportSettings : ISettingsSection
{
    public string? WhatsAppNumber { get; set; }
    public bool EmailEnabled { get; set; }
    /// <summary>Addresses separated by commas, semicolons or spaces.</summary>
    public string? ToAddresses { get; set; }
    public string? FromAddress { get; set; }
    public string? SmtpHost { get; set; }
    public int SmtpPort { get; set; } = 587;
    public bool SmtpSsl { get; set; } = true;
    public string? SmtpUser { get; set; }
    public string? SmtpPasswordProtected { get; set; }
}
