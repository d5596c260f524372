using GalreVik.Application.Abstractions;
using GalreVik.Domain.Security;

namespace GalreVik.Application.Common;

/// <summary>
/// First-run seeding: the UUID licence pin, default staff PINs, the six standard
/// roles + <c>marketplace_admin</c>, the permission matrix and default settings
/// (see AGV_Welraren_SEEDING_SPEC.md). Idempotent — everything keys off constants,
/// so seeding twice is a no-op.
/// </summary>
public interface ISeedService
{
    /// <returns>Roles seeded for the wizard's first-boot step (seeded as the built-ins, then customised there).</returns>
    Task<List<Role>> SeedAsync(IDataTransaction tx);
}
