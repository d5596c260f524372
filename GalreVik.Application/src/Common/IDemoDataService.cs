/*
 * Reports whether demo generation is available and whether a menu already exists, and generates
 * the dataset. Generation returns the demo accounts it created so their logins can be shown.
 */
namespace GalreVik.Application.Common;

/// <summary>
/// Generates the DEMO-only synthetic dataset (spec §46): staff, menu, customers,
/// ~30 days of orders, marketplace orders, expenses, shifts — plus demo accounts
/// for restricted roles, each with its own password. DEMO database only; this is
/// also what generates the future ~35MB guided-tour database (spec §46.B).
/// </summary>
public interface IDemoDataService
{
    bool IsAvailable { get; }

    Task<bool> HasMenuAsync(CancellationToken ct = default);

    Task<IReadOnlyList<DemoAccount>> GenerateAsync(CancellationToken ct = default);
}
