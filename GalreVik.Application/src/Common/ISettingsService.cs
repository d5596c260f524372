/*
 * Settings contract built on an in-memory copy per section: LoadAsync fills it, Current reads it,
 * Copy gives an instance to edit, and the save methods persist a section and refresh the copy.
 * Sections are classes with a parameterless constructor, so an instance with defaults can always
 * be created. SaveCheckedAsync validates before persisting. PricingRules and Decimals give billing
 * direct access to the values it needs.
 */
using GalreVik.Application.Abstractions;
using GalreVik.Domain.Orders;
using GalreVik.Domain.Settings;

namespace GalreVik.Application.Common;

/// <summary>
/// Settings are one-per-section rows in the ISettingsService JSON table (spec §12)
/// with a strongly-typed facade the UI/services bind against. Everything the spec
/// lists as configurable — printers, receipt layout, invoice series, backup,
/// NFC, barcode, elFactura, kiosk text, locations — is seeded with spec defaults
/// on first run.
/// </summary>
public interface ISettingsService
{
    /// <summary>Loads every section into the in-memory copy read by billing, networking and printing. Call once at startup.</summary>
    Task LoadAsync(CancellationToken ct = default);

    /// <summary>
    /// Only meaningful after LoadAsync has run, since it reads the in-memory copy.
    /// </summary>
    T Current<T>() where T : class, ISettingsSection, new();
    /// <summary>
    /// Editing the returned copy leaves the shared in-memory values untouched until one of the save
    /// methods is called.
    /// </summary>
    T Copy<T>() where T : class, ISettingsSection, new();

    /// <summary>Persists a section and refreshes the in-memory copy so the running process picks it up without a restart.</summary>
    Task SaveAsync<T>(T value, CancellationToken ct = default) where T : class, ISettingsSection, new();

    /// <summary>Persists inside a caller's transaction (e.g. the setup wizard's first-run atomic seed).</summary>
    Task SaveAsync<T>(IDataTransaction tx, T value) where T : class, ISettingsSection, new();

    PricingRules PricingRules();
    int Decimals { get; }

    /// <summary>Validates then persists: invalid values are rejected with a field-by-field explanation (R-1.3 / MVVM-05 §2.6). The spec §7 rule — VAT inside a price accepts 0–30 — is enforced here, not only remembered in the UI.</summary>
    Task SaveCheckedAsync<T>(T value, CancellationToken ct = default) where T : class, ISettingsSection, new();
}
