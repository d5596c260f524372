/*
 * Returns the whole owner dashboard as one DashboardData value, read in a single call.
 */
namespace GalreVik.Application.Reports;

/// <summary>The owner dashboard: today / yesterday (or same weekday last week) /
/// this week / last week / month-to-date sales, COMPLETED sales only (refunds do not reduce them),
/// plus open orders, low/out stock and arrears. Money is owner information — the route requires
/// reports:dashboard (route-gated).</summary>
public interface IDashboardService
{
    Task<DashboardData> GetAsync(CancellationToken ct = default);
}
