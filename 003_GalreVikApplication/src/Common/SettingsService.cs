/*
 * The settings service and its stored row: one SettingsRecord per section (Data/Settings.json, keyed
 * by the section's type name), an in-memory copy per section read from those rows, copies to edit,
 * the two saves (each refreshes the copy and publishes SettingsChanged), the checked save's rule, and
 * the pricing rules and decimals billing reads.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using GalreVik.Application.Abstractions;
using GalreVik.Domain.Common;
using GalreVik.Domain.Orders;
using GalreVik.Domain.Settings;

namespace GalreVik.Application.Common;

/// <summary>One stored settings section: the section's type name and its values.</summary>
[Collection("Settings")]
public sealed class SettingsRecord : Entity
{
    public string Section { get; set; } = "";
    public JsonElement Values { get; set; }
}

/// <summary>
/// A section without a stored row reads as <c>new T()</c>. A stored section is read into a new
/// instance, so its lists replace the defaults rather than add to them.
/// </summary>
public sealed class SettingsService(IDataStore store, IEventBus events) : ISettingsService
{
    Dictionary<string, SettingsRecord> _rows = [];
    ConcurrentDictionary<string, ISettingsSection> _sections = new();

    /// <summary>
    /// Saves queued in a caller's transaction: the row handed to it, its Version then, and the value.
    /// The store raises the row's Version when that transaction commits; only then does the copy
    /// take the value, so a rolled-back save leaves the copy as it was.
    /// </summary>
    readonly ConcurrentDictionary<string, (SettingsRecord Row, int Version, ISettingsSection Value)> _pending = new();

    static string Key<T>() => typeof(T).Name;

    public async Task LoadAsync(CancellationToken ct = default)
    {
        var rows = await store.QueryAsync<SettingsRecord>(null, ct);
        _pending.Clear();
        _rows = rows.ToDictionary(r => r.Section);
        _sections = new();
    }

    public T Current<T>() where T : class, ISettingsSection, new()
    {
        var key = Key<T>();
        if (_pending.TryGetValue(key, out var p) && p.Row.Version != p.Version && _pending.TryRemove(new(key, p)))
            _sections[key] = p.Value;
        return (T)_sections.GetOrAdd(key, _ => _rows.TryGetValue(key, out var row) ? row.Values.Deserialize<T>(Json.Options)! : new T());
    }

    public T Copy<T>() where T : class, ISettingsSection, new() => Json.Clone(Current<T>());

    public async Task SaveAsync<T>(T value, CancellationToken ct = default) where T : class, ISettingsSection, new()
    {
        await store.TransactAsync(tx => UpsertAsync(tx, value), ct);
        _pending.TryRemove(Key<T>(), out _);
        _sections[Key<T>()] = Json.Clone(value);
        events.Publish(new SettingsChanged(Key<T>()));
    }

    public async Task SaveAsync<T>(IDataTransaction tx, T value) where T : class, ISettingsSection, new()
    {
        var row = await UpsertAsync(tx, value);
        _pending[Key<T>()] = (row, row.Version, Json.Clone(value));
        events.Publish(new SettingsChanged(Key<T>()));
    }

    async Task<SettingsRecord> UpsertAsync<T>(IDataTransaction tx, T value)
    {
        var key = Key<T>();
        var row = await tx.FirstOrDefaultAsync<SettingsRecord>(r => r.Section == key);
        var isNew = row is null;
        row ??= new SettingsRecord { Section = key };
        row.Values = JsonSerializer.SerializeToElement(value, Json.Options);
        if (isNew) tx.Insert(row); else tx.Update(row);
        return row;
    }

    public PricingRules PricingRules()
    {
        var tax = Current<TaxSettings>();
        var currency = Current<CurrencySettings>();
        return new(currency.Decimals, tax.Enabled, tax.DefaultRate, tax.PricesIncludeTax, tax.TaxServiceCharge,
            tax.TaxDeliveryFee, currency.CashRoundingStep);
    }

    public int Decimals => Current<CurrencySettings>().Decimals;

    /// <summary>The VAT rate is refused outside 0–30 with Err.Tax.Rate naming the field.</summary>
    public Task SaveCheckedAsync<T>(T value, CancellationToken ct = default) where T : class, ISettingsSection, new()
    {
        if (value is TaxSettings { DefaultRate: < 0 or > 30 })
            throw new BusinessException("Err.Tax.Rate", nameof(TaxSettings.DefaultRate));
        return SaveAsync(value, ct);
    }
}
