/*
 * Records one change to a customer's points with its type, money value, optional order and user,
 * and the balance after the change.
 */
using GalreVik.Domain.Common;

namespace GalreVik.Domain.Customers;

/// <summary>One point movement, written as an immutable ledger row so the customer balance is auditable.</summary>
public sealed class LoyaltyTransaction : Entity
{
    public Guid CustomerId { get; set; }
    public Guid? OrderId { get; set; }
    public string? OrderNumber { get; set; }
    /// <summary>
    /// Points and BalanceAfter are ints, so fractional points cannot be held.
    /// </summary>
    public int Points { get; set; }
    public LoyaltyTransactionType Type { get; set; }
    public decimal MonetaryValue { get; set; }
    public int BalanceAfter { get; set; }
    public string? Note { get; set; }
    public Guid? UserId { get; set; }
    public string? UserName { get; set; }
}
