/*
 * Customer lookup and upkeep: search and phone lookup accept null text, saving returns the stored
 * customer, and a customer's order history and loyalty transactions are read by customer id.
 */
using GalreVik.Domain.Customers;
using GalreVik.Domain.Orders;

namespace GalreVik.Application.Customers;

public interface ICustomerService
{
    /// <summary>Search by name or phone, ranked exact phone → phone prefix → name prefix → contains.</summary>
    Task<List<Customer>> SearchAsync(string? text = null, CancellationToken ct = default);

    /// <summary>
    /// A null result means no customer has that phone.
    /// </summary>
    Task<Customer?> FindByPhoneAsync(string? phone, CancellationToken ct = default);
    Task<Customer> SaveAsync(Customer customer, CancellationToken ct = default);

    Task<List<Order>> GetOrdersAsync(Guid customerId, CancellationToken ct = default);
    Task<List<LoyaltyTransaction>> GetLoyaltyAsync(Guid customerId, CancellationToken ct = default);

    /// <summary>Manual point adjustment (positive or negative) with a transaction trail.</summary>
    Task<Customer> AdjustPointsAsync(Guid customerId, int points, string note, CancellationToken ct = default);
}
