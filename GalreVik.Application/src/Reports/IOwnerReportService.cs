using GalreVik.Domain.Cash;

namespace GalreVik.Application.Reports;

/// <summary>The owner day-close copy. One person-facing
/// surface for every channel — the SAME composition the email sends, so a close is a legitimate
/// owner report and rides every durable report channel: e-mail, the WhatsApp message link,
/// and the printed copy through the configured settings.owner_report_printer.</summary>
public interface IOwnerReportService
{
    /// <summary>The boxed owner-report text for this close, in the effective UI language. Shared by the
    /// e-mail and the printed copy.</summary>
    Task<string> BuildTextAsync(DayClose close, CancellationToken ct = default);

    /// <summary>Hands the close copy to the provider seam: configured, reachable, and reporting
    /// honestly — a disabled delivery or an unpaired terminal is a TYPED denial and an owner_report_attempts
    /// row still lands. Never leaves this machine (local delivery mode).</summary>
    Task SendEmailAsync(DayClose close, CancellationToken ct = default);

    /// <summary>The email test: sends ONE honest DIAGNOSTIC message through
    /// the provider seam. No close exists yet, so nothing is invented — it says exactly that, and an
    /// owner_report_attempts row records it like any other delivery. Gated the same way as the send.</summary>
    Task SendTestEmailAsync(CancellationToken ct = default);

    /// <summary>wa.me link with the report text prefilled (no "&amp;phone=" — the clerk chooses the chat,
    /// WhatsApp may refuse numbers not in the staffer's contacts).</summary>
    string WhatsAppLink(string text);

    /// <summary>The same text via the whatsapp: app protocol — bundled templates and Arabic params are
    /// dropped (protocol caps the link at 2K chars), reserved characters escaped. Null when there IS no
    /// text (the close is unavailable), never an empty link.</summary>
    string? WhatsAppAppLink(string? text);

    /// <summary>The sha256:&lt;hex64&gt; password digest the report protection verifies — shared with the first-close provisioning so both produce the SAME digest. Null when the
    /// plain password is unavailable (blank, or never written on this machine).</summary>
    string? ProtectPassword(string? plain);
}
