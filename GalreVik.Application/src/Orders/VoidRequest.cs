/*
 * Carries a coded reason and a free-text reason for a void, and either may be null.
 */
namespace GalreVik.Application.Orders;

public sealed record VoidRequest(string? ReasonCode, string? Reason);
