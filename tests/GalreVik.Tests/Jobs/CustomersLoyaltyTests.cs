/*
 * Jobs: customers with addresses and history, as CustomerEditorVm and
 * CustomerHistoryDialogVm call ICustomerService, and the loyalty rules: settings, manual
 * adjustment and the minimum/maximum of a redemption as PaymentService enforces them.
 */
using GalreVik.Application.Common;
using GalreVik.Application.Customers;
using GalreVik.Application.Payments;
using GalreVik.Domain.Common;
using GalreVik.Domain.Customers;
using GalreVik.Domain.Settings;

namespace GalreVik.Tests.Jobs;

/// <summary>
/// Each test uses its own TestHost, so the default phone and the loyalty settings never collide
/// between tests.
/// </summary>
public sealed class CustomersLoyaltyTests
{
    /// <summary>
    /// The name is padded with spaces so trimming on save can be checked; the one address is the
    /// default Home.
    /// </summary>
    static Task<Customer> CustomerAsync(TestHost host, string phone = "99001122") =>
        host.Get<ICustomerService>().SaveAsync(new Customer
        {
            Name = " Demo Customer ", Phone = phone,
            Addresses = [new CustomerAddress { Label = "Home", Area = "Salmiya", Block = "4", IsDefault = true }],
        });

    /// <summary>
    /// One point per currency unit, each point worth 0.010, at least 100 points per redemption and
    /// at most 50% of the bill.
    /// </summary>
    static async Task<Customer> WithPointsAsync(TestHost host, int points)
    {
        await host.Get<ISettingsService>().SaveCheckedAsync(new LoyaltySettings
        {
            Enabled = true, PointsPerCurrencyUnit = 1, PointValue = 0.010m, MinRedeemPoints = 100, MaxRedeemPercent = 50,
        });
        var customer = await CustomerAsync(host);
        // The starting balance comes in as a manual adjustment, which is why it appears in the
        // ledger as an Adjust entry.
        return await host.Get<ICustomerService>().AdjustPointsAsync(customer.Id, points, "welcome");
    }

    [Fact]
    public async Task Customer_is_saved_with_addresses_and_its_history_lists_its_orders()
    {
        await using var host = await TestHost.StartAsync();
        var svc = host.Get<ICustomerService>();
        var customer = await CustomerAsync(host);
        // The name is stored trimmed.
        Assert.Equal("Demo Customer", customer.Name);

        // The editor saves a clone with a "Work" row added (not default).
        var edited = GalreVik.Application.Common.Json.Clone(customer);
        edited.Addresses.Add(new CustomerAddress { Label = "Work", Area = "Sharq", Street = "Gulf" });
        // An address with only a label is dropped on save, so only Home and Work remain.
        edited.Addresses.Add(new CustomerAddress { Label = "Empty" });
        await svc.SaveAsync(edited);
        // A search on the first digits of the phone finds the customer.
        var stored = (await svc.SearchAsync("9900")).Single();
        Assert.Equal(["Home", "Work"], stored.Addresses.Select(a => a.Label));
        // Format(false) of the default address gives the area and block only.
        Assert.Equal("Salmiya, Block 4", stored.Addresses.Single(a => a.IsDefault).Format(false));

        // An order needs an open shift.
        await host.OpenShiftAsync(0);
        var order = await host.OrderAsync(1, customer.Id);
        Assert.Equal(order.Id, (await svc.GetOrdersAsync(customer.Id)).Single().Id);
    }

    [Theory] // Mistakes: a phone held by another customer, too short a phone, no name
    [InlineData("Other", "9900-1122", "Err.Customer.DuplicatePhone")]
    [InlineData("Other", "12345", "Err.Customer.Phone")]
    [InlineData(" ", "55667788", "Err.Required")]
    public async Task Customer_with_a_bad_phone_or_name_is_refused(string name, string phone, string code)
    {
        await using var host = await TestHost.StartAsync();
        // The first customer exists so the duplicate-phone case has something to clash with.
        await CustomerAsync(host);
        var e = await Assert.ThrowsAsync<BusinessException>(() =>
            host.Get<ICustomerService>().SaveAsync(new Customer { Name = name, Phone = phone }));
        Assert.Equal(code, e.Code);
    }

    [Fact] // Settings and manual adjustment
    public async Task Points_are_adjusted_with_a_reason_and_recorded_in_the_ledger()
    {
        await using var host = await TestHost.StartAsync();
        var svc = host.Get<ICustomerService>();
        var customer = await WithPointsAsync(host, 300);
        Assert.Equal(100, host.Get<ISettingsService>().Current<LoyaltySettings>().MinRedeemPoints);
        Assert.Equal(300, customer.LoyaltyPoints);

        // 300 − 50 = 250.
        Assert.Equal(250, (await svc.AdjustPointsAsync(customer.Id, -50, "correction")).LoyaltyPoints);
        var ledger = await svc.GetLoyaltyAsync(customer.Id);
        // The ledger lists newest first, each entry with its running balance.
        Assert.Equal([(-50, 250), (300, 300)], ledger.Select(l => (l.Points, l.BalanceAfter)));
        Assert.All(ledger, l => Assert.Equal(LoyaltyTransactionType.Adjust, l.Type));

        Task Adjust(int points, string note) => svc.AdjustPointsAsync(customer.Id, points, note);
        // 251 is one point more than the 250 held.
        Assert.Equal("Err.Loyalty.Insufficient", (await Assert.ThrowsAsync<BusinessException>(() => Adjust(-251, "x"))).Code);
        // Zero is refused; only a non-zero change is accepted.
        Assert.Equal("Err.Value.Positive", (await Assert.ThrowsAsync<BusinessException>(() => Adjust(0, "x"))).Code);
        Assert.Equal("Err.Reason.Required", (await Assert.ThrowsAsync<BusinessException>(() => Adjust(5, " "))).Code);
    }

    [Fact] // Earning on a paid sale
    public async Task Paid_sale_earns_points_for_its_customer()
    {
        await using var host = await TestHost.StartAsync();
        var customer = await WithPointsAsync(host, 1);
        await host.OpenShiftAsync(0);
        var order = await host.OrderAsync(5, customer.Id);
        await host.PayAsync(order, new PaymentLine("cash", 5, 5));
        // The starting 1 point plus 5 earned on the cash sale of 5 at one point per unit gives 6.
        Assert.Equal(6, (await host.Get<ICustomerService>().SearchAsync()).Single().LoyaltyPoints);
    }

    [Theory] // Redemption below the minimum, above the maximum share of the bill alone or with an earlier one
    [InlineData(0, 99, "Err.Loyalty.Minimum")]
    [InlineData(0, 600, "Err.Loyalty.MaxPercent")]
    [InlineData(300, 300, "Err.Loyalty.MaxPercent")]
    public async Task Redemption_outside_its_limits_is_refused(int earlier, int points, string code)
    {
        await using var host = await TestHost.StartAsync();
        var customer = await WithPointsAsync(host, 1000);
        await host.OpenShiftAsync(0);
        // The bill is 10, so at most 50% = 5.000, that is 500 points at 0.01 each, may be paid
        // with points.
        var order = await host.OrderAsync(10, customer.Id);
        // An earlier redemption is paid first and the updated order is used for the second.
        if (earlier > 0) order = (await host.PayAsync(order, new PaymentLine("loyalty", earlier * 0.01m, LoyaltyPoints: earlier))).Order;
        // 99 is below the 100 minimum; 600 points is 6.000, over 5.000; 300 + 300 also makes
        // 6.000, though each part alone would pass.
        var e = await Assert.ThrowsAsync<BusinessException>(() => host.PayAsync(order, new PaymentLine("loyalty", points * 0.01m, LoyaltyPoints: points)));
        Assert.Equal(code, e.Code);
    }

    [Fact] // Points are earned only on the part not paid with points
    public async Task Sale_paid_partly_with_points_earns_on_the_rest_only()
    {
        await using var host = await TestHost.StartAsync();
        var customer = await WithPointsAsync(host, 1000);
        await host.OpenShiftAsync(0);
        var order = await host.OrderAsync(10, customer.Id);
        // 500 points cover 5.000, exactly half of the 10 bill, and cash pays the other 5.
        var paid = await host.PayAsync(order, new PaymentLine("loyalty", 5, LoyaltyPoints: 500), new PaymentLine("cash", 5, 5));

        // Points are earned only on the 5 paid in cash, at one per unit.
        Assert.Equal(5, paid.Order.LoyaltyPointsEarned);
        // 1000 − 500 redeemed + 5 earned = 505.
        Assert.Equal(1000 - 500 + 5, (await host.Get<ICustomerService>().SearchAsync()).Single().LoyaltyPoints);
    }
}
