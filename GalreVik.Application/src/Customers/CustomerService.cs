/*
 * Handles customer lookup, saving, order and loyalty history, and manual point adjustments, all
 * through the shared ServiceCore for permission checks, storage, auditing and the current session.
 * Both lookups load every customer and filter in memory, comparing phone numbers after the Phone
 * helper reduces them to digits. SaveAsync validates and tidies the record, then checks phone
 * uniqueness, restores system-owned totals and writes an audit entry inside one store transaction.
 * AdjustPointsAsync and other callers change balances only through Loyalty.PostAsync, which
 * updates the customer and adds a ledger row on the caller's transaction.
 */
using GalreVik.Application.Abstractions;
using GalreVik.Application.Audit;
using GalreVik.Application.Common;
using GalreVik.Domain.Common;
using GalreVik.Domain.Customers;
using GalreVik.Domain.Orders;
using GalreVik.Domain.Settings;

namespace GalreVik.Application.Customers;

public sealed class CustomerService : ICustomerService
{
    readonly ServiceCore _core;
    public CustomerService(ServiceCore core) => _core = core;
    /// <summary>
    /// Any one of customers.view, customers.manage or delivery.view is enough to read; with none of
    /// them, the demand for customers.view decides the outcome.
    /// </summary>
    void DemandView()
    {
        if (!_core.Auth.Has("customers.view") && !_core.Auth.Has("customers.manage") && !_core.Auth.Has("delivery.view"))
            _core.Auth.Demand("customers.view");
    }

    /// <summary>Search by name/phone/e-mail. Empty text returns the most recently active customers.</summary>
    public async Task<List<Customer>> SearchAsync(string? text, CancellationToken ct = default)
    {
        DemandView();
        // Loads every customer, so all filtering, sorting and capping below happen in memory.
        var all = await _core.Store.QueryAsync<Customer>(ct: ct);
        if (string.IsNullOrWhiteSpace(text))
            return all.OrderByDescending(c => c.LastOrderAt).ThenBy(c => c.Name).Take(1000).ToList();
        var t = text.Trim();
        // The phone test needs at least three digits because an empty digit string is contained in
        // every phone; searching "Al" gives no digits and so matches only on name or e-mail.
        var digits = Phone(t);
        return all.Where(c => c.Name.Contains(t, StringComparison.OrdinalIgnoreCase)
                              || (digits.Length >= 3 && (Phone(c.Phone).Contains(digits) || Phone(c.Phone2).Contains(digits)))
                              || (c.Email?.Contains(t, StringComparison.OrdinalIgnoreCase) ?? false))
                  .OrderBy(c => c.Name).Take(500).ToList();
    }

    /// <summary>Exact caller lookup by phone digits against either phone number; never a fuzzy match.</summary>
    public async Task<Customer?> FindByPhoneAsync(string? phone, CancellationToken ct = default)
    {
        DemandView();
        var digits = Phone(phone);
        // Fewer than three digits returns null without reading the store.
        if (digits.Length < 3) return null;
        return (await _core.Store.QueryAsync<Customer>(ct: ct))
            .FirstOrDefault(c => Phone(c.Phone) == digits || Phone(c.Phone2) == digits);
    }

    /// <summary>
    /// Keeps only the ASCII digits 0 to 9 and treats null as empty, so "+1 (555) 010" becomes
    /// "1555010".
    /// </summary>
    public static string Phone(string? value) => new((value ?? "").Where(char.IsAsciiDigit).ToArray());

    public async Task<Customer> SaveAsync(Customer customer, CancellationToken ct = default)
    {
        _core.Auth.Demand("customers.manage");
        if (string.IsNullOrWhiteSpace(customer.Name)) throw new BusinessException("Err.Required", "Name");
        // The main phone needs at least six digits; Phone2 is not checked here.
        if (Phone(customer.Phone).Length < 6) throw new BusinessException("Err.Customer.Phone");
        customer.Name = customer.Name.Trim();
        customer.Phone = customer.Phone.Trim();
        // Drop empty address rows; exactly one row may be the default.
        customer.Addresses = customer.Addresses
            .Where(a => !string.IsNullOrWhiteSpace(a.Area) || !string.IsNullOrWhiteSpace(a.Block)
                        || !string.IsNullOrWhiteSpace(a.Street) || !string.IsNullOrWhiteSpace(a.Directions)).ToList();
        // If no row or more than one row is marked default, every flag is cleared and the first
        // remaining row becomes the only default.
        if (customer.Addresses.Count > 0 && customer.Addresses.Count(a => a.IsDefault) != 1)
        {
            foreach (var a in customer.Addresses) a.IsDefault = false;
            customer.Addresses[0].IsDefault = true;
        }

        await _core.Store.TransactAsync(async tx =>
        {
            // Phone is the unique caller identity — reject another record holding it.
            var digits = Phone(customer.Phone);
            // The uniqueness check compares only the main phone digits of every other customer,
            // and it runs in the same transaction as the write.
            var clash = (await tx.QueryAsync<Customer>(c => c.Id != customer.Id)).FirstOrDefault(c => Phone(c.Phone) == digits);
            if (clash is not null) throw new BusinessException("Err.Customer.DuplicatePhone", customer.Phone);
            var existing = await tx.GetAsync<Customer>(customer.Id);
            // Loyalty / spend / order totals are posted by the system, never free-writable here.
            if (existing is null)
            {
                // A new customer always starts with zero points, spend and orders, whatever the
                // caller sent.
                customer.LoyaltyPoints = 0;
                customer.TotalSpent = 0;
                customer.OrderCount = 0;
                tx.Insert(customer);
            }
            else
            {
                // For an existing customer the stored totals, last order time and Version replace
                // whatever the caller sent.
                customer.LoyaltyPoints = existing.LoyaltyPoints;
                customer.TotalSpent = existing.TotalSpent;
                customer.OrderCount = existing.OrderCount;
                customer.LastOrderAt = existing.LastOrderAt;
                customer.Version = existing.Version;
                tx.Update(customer);
            }
            // The audit row is written on the same transaction, so it is stored together with the
            // customer change.
            await _core.Audit.WriteAsync(tx, new AuditEntry("MasterDataChange")
            {
                Description = existing is null ? "customer created" : "customer updated",
                EntityType = "Customer",
                EntityId = customer.Id,
                EntityRef = customer.Phone,
            });
        }, ct);
        return customer;
    }

    public async Task<List<Order>> GetOrdersAsync(Guid customerId, CancellationToken ct = default)
    {
        DemandView();
        return (await _core.Store.QueryAsync<Order>(o => o.CustomerId == customerId, ct)).OrderByDescending(o => o.CreatedAt).ToList();
    }

    public async Task<List<LoyaltyTransaction>> GetLoyaltyAsync(Guid customerId, CancellationToken ct = default)
    {
        DemandView();
        return (await _core.Store.QueryAsync<LoyaltyTransaction>(l => l.CustomerId == customerId, ct))
            .OrderByDescending(l => l.CreatedAt).ToList();
    }

    /// <summary>Manual points adjustment (supervisor). Every adjustment is reasoned and audited.</summary>
    public async Task<Customer> AdjustPointsAsync(Guid customerId, int points, string note, CancellationToken ct = default)
    {
        _core.Auth.Demand("loyalty.manage");
        // Zero is rejected; a negative value is a deduction.
        if (points == 0) throw new BusinessException("Err.Value.Positive");
        if (string.IsNullOrWhiteSpace(note)) throw new BusinessException("Err.Reason.Required");
        return await _core.Store.TransactAsync(async tx =>
        {
            var customer = await tx.GetRequiredAsync<Customer>(customerId);
            // Rejects a deduction larger than the balance, for example 10 points minus 15;
            // PostAsync checks the same rule again after adding.
            if (customer.LoyaltyPoints + points < 0) throw new BusinessException("Err.Loyalty.Insufficient");
            var before = customer.LoyaltyPoints;
            // PostAsync changes customer.LoyaltyPoints in memory, so the audit's After value below
            // shows the new balance.
            await Loyalty.PostAsync(tx, _core, customer, null, points, LoyaltyTransactionType.Adjust, 0, note.Trim());
            await _core.Audit.WriteAsync(tx, new AuditEntry("LoyaltyAdjust")
            {
                EntityType = "Customer", EntityId = customer.Id, EntityRef = customer.Phone,
                Before = before.ToString(),
                After = customer.LoyaltyPoints.ToString(),
                Reason = note.Trim(),
            });
            return customer;
        }, ct);
    }
}

/// <summary>
/// Single ledger helper for loyalty points: rates, values, and postings that update the
/// customer's balance and record a ledger row within the caller's transaction.
/// </summary>
public static class Loyalty
{
    /// <summary>Points earned for an order amount under the configured rate. Zero when the
    /// programme is disabled or the rate is unset.</summary>
    public static int PointsEarned(decimal amount, LoyaltySettings settings)
    {
        // Returns zero when the programme is disabled, the amount is zero or negative, or the rate
        // is zero or negative.
        if (!settings.Enabled || amount <= 0 || settings.PointsPerCurrencyUnit <= 0) return 0;
        // Rounds down to whole points: an amount of 12.75 at 2 points per unit gives 25.5,
        // recorded as 25.
        return (int)Math.Floor(amount * settings.PointsPerCurrencyUnit);
    }

    /// <summary>Monetary value of a points balance at the configured redemption rate.</summary>
    public static decimal ValueOf(int points, LoyaltySettings settings, int decimals)
        => Money.Round(points * settings.PointValue, decimals);

    /// <summary>
    /// Changes the balance on the given customer object and queues an update and a ledger row on
    /// the caller's transaction, which commits them; it does no awaiting and returns a completed
    /// task. If the new balance is negative it throws after the in-memory balance has already
    /// changed. BalanceAfter stores the new balance, and the user fields stay null when there is no
    /// current session.
    /// </summary>
    public static Task PostAsync(IDataTransaction tx, ServiceCore core, Customer customer, Order? order, int points,
        LoyaltyTransactionType type, decimal value = 0, string? note = null)
    {
        customer.LoyaltyPoints += points;
        if (customer.LoyaltyPoints < 0) throw new BusinessException("Err.Loyalty.Insufficient");
        tx.Update(customer);
        tx.Insert(new LoyaltyTransaction
        {
            CustomerId = customer.Id, OrderId = order?.Id, OrderNumber = order?.Number,
            Points = points, Type = type, MonetaryValue = value, BalanceAfter = customer.LoyaltyPoints,
            Note = note, UserId = core.Session.Current?.UserId, UserName = core.Session.Current?.Username,
        });
        return Task.CompletedTask;
    }
}
