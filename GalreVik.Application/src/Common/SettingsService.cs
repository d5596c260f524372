/*
 * The settings service and its stored row: one SettingsRecord per section (Data/Settings.json, keyed
 * by the section's type name), an in-memory copy per section read from those rows, copies to edit,
 * the two saves (each refreshes the copy and publishes SettingsChanged), the checked save's rules, and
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

    /// <summary>
    /// The VAT rate is refused outside 0–30 with Err.Tax.Rate, a missing name, order type or
    /// currency code with Err.Required, and a number outside the range its settings form allows
    /// with Err.Settings.Range; each names the field (a sequence by its key).
    /// </summary>
    public Task SaveCheckedAsync<T>(T value, CancellationToken ct = default) where T : class, ISettingsSection, new()
    {
        if (value is TaxSettings { DefaultRate: < 0 or > 30 })
            throw new BusinessException("Err.Tax.Rate", nameof(TaxSettings.DefaultRate));
        var missing = value switch
        {
            RestaurantProfile p when string.IsNullOrWhiteSpace(p.NameEn) && string.IsNullOrWhiteSpace(p.NameAr) => "Name",
            PosSettings { EnabledOrderTypes.Count: 0 } => nameof(PosSettings.EnabledOrderTypes),
            CurrencySettings c when string.IsNullOrWhiteSpace(c.Code) => nameof(CurrencySettings.Code),
            _ => null,
        };
        if (missing is not null) throw new BusinessException("Err.Required", missing);
        foreach (var (field, number, min, max) in Ranges(value))
            if (number < min || number > max) throw new BusinessException("Err.Settings.Range", field, min, max);
        return SaveAsync(value, ct);
    }

    /// <summary>The ranges the settings page's number fields allow (SettingsVm).</summary>
    static IEnumerable<(string, decimal, decimal, decimal)> Ranges(ISettingsSection section) => section switch
    {
        PosSettings p =>
        [
            (nameof(p.BusinessDayStartHour), p.BusinessDayStartHour, 0, 12), (nameof(p.ServiceChargePercent), p.ServiceChargePercent, 0, 100),
            (nameof(p.AutoLockMinutes), p.AutoLockMinutes, 0, 240), (nameof(p.KitchenWarnMinutes), p.KitchenWarnMinutes, 1, 240),
            (nameof(p.KitchenLateMinutes), p.KitchenLateMinutes, 1, 480), (nameof(p.ExpiryAlertDays), p.ExpiryAlertDays, 0, 60),
        ],
        ReceiptSettings r => [(nameof(r.Copies), r.Copies, 1, 5), (nameof(r.FontScale), (decimal)r.FontScale, 0.7m, 1.6m)],
        CurrencySettings c => [(nameof(c.Decimals), c.Decimals, 0, 4)],
        NumberingSettings n => n.Formats.Select(f => (f.Key, (decimal)f.Value.Padding, 1m, 12m)),
        SecuritySettings s =>
        [
            (nameof(s.MinPasswordLength), s.MinPasswordLength, 6, 64), (nameof(s.LockoutThreshold), s.LockoutThreshold, 0, 20),
            (nameof(s.LockoutMinutes), s.LockoutMinutes, 1, 1440), (nameof(s.ApprovalValiditySeconds), s.ApprovalValiditySeconds, 15, 600),
        ],
        _ => [],
    };
}
