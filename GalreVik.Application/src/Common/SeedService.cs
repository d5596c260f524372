/*
 * First-run and every-start seeding inside the caller's transaction: the system roles of
 * SystemRoles, the default units of measure, a first table area and the kitchen stations that
 * first-run setup and the demo data read. Only what is missing is added (roles by SystemKey, units
 * by code, the area and the stations only while none exists), so seeding twice changes nothing.
 */
using GalreVik.Application.Abstractions;
using GalreVik.Domain.Inventory;
using GalreVik.Domain.Menu;
using GalreVik.Domain.Security;
using GalreVik.Domain.Tables;

namespace GalreVik.Application.Common;

public sealed class SeedService : ISeedService
{
    /// <summary>The demo data gives its categories stations by this order: kitchen, grill, bar, desserts.</summary>
    static readonly (string En, string Ar)[] Stations =
        [("Kitchen", "المطبخ"), ("Grill", "الشواية"), ("Bar", "البار"), ("Desserts", "الحلويات")];

    /// <returns>Every system role, those already stored and those added now.</returns>
    public async Task<List<Role>> SeedAsync(IDataTransaction tx)
    {
        var roles = await tx.QueryAsync<Role>(r => r.SystemKey != null);
        foreach (var d in SystemRoles.Definitions.Where(d => roles.All(r => r.SystemKey != d.Key)))
        {
            var role = new Role { SystemKey = d.Key, NameEn = d.NameEn, NameAr = d.NameAr, MaxDiscountPercent = d.MaxDiscount, Permissions = [.. d.Permissions] };
            tx.Insert(role);
            roles.Add(role);
        }

        var units = await tx.QueryAsync<UnitOfMeasure>();
        foreach (var unit in UnitConverter.Defaults().Where(d => !units.Any(u => string.Equals(u.Code, d.Code, StringComparison.OrdinalIgnoreCase))))
            tx.Insert(unit);

        if (!await tx.AnyAsync<TableArea>(_ => true))
            tx.Insert(new TableArea { NameEn = "Main Hall", NameAr = "الصالة الرئيسية", DisplayOrder = 1 });

        if (!await tx.AnyAsync<KitchenStation>(_ => true))
            for (var i = 0; i < Stations.Length; i++)
                tx.Insert(new KitchenStation { NameEn = Stations[i].En, NameAr = Stations[i].Ar, DisplayOrder = i + 1 });

        return roles;
    }
}
