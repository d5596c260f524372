/*
 * Permission resolution of roles: system roles get what their definitions list, and a key the
 * catalogue does not know grants nothing.
 */
using GalreVik.Application.Security;
using GalreVik.Domain.Security;

namespace GalreVik.Tests.Application;

public sealed class SecurityRulesTests
{
    /// <summary>
    /// Builds a role from the system definition under its key, and copies the permission list into
    /// a new one so the test's role does not share the definition's list.
    /// </summary>
    private static Role SystemRole(string key)
    {
        var d = SystemRoles.Definitions.Single(r => r.Key == key);
        return new Role { NameEn = d.NameEn, NameAr = d.NameAr, SystemKey = d.Key, Permissions = [.. d.Permissions], MaxDiscountPercent = d.MaxDiscount };
    }

    /// <summary>
    /// Resolves for a user whose RoleIds are exactly the given roles, in the same order, and passes
    /// those same roles in as the ones to look up.
    /// </summary>
    private static SecurityRules.Resolved Resolve(params Role[] roles)
        => SecurityRules.Resolve(new User { RoleIds = [.. roles.Select(r => r.Id)] }, roles);

    [Fact]
    public void Administrator_gets_every_catalogue_key()
    {
        var resolved = Resolve(SystemRole(SystemRoles.Administrator));
        // Compared as sets, so the administrator grant must match the catalogue's keys exactly,
        // neither more nor fewer; the Contains checks below spot keys from separate areas.
        Assert.Equal(Permissions.Catalog.Keys.ToHashSet(), resolved.Permissions);
        Assert.Contains("order.void_item", resolved.Permissions);
        Assert.Contains("refund.execute", resolved.Permissions);
        Assert.Contains("eod.run", resolved.Permissions);
    }

    [Fact]
    public void Manager_gets_all_but_backup_and_role_management()
    {
        var resolved = Resolve(SystemRole(SystemRoles.Manager));
        // The count pins the gap at exactly three keys, and the DoesNotContain checks say which
        // three, so any other missing key fails here.
        Assert.Equal(Permissions.Catalog.Count - 3, resolved.Permissions.Count);
        Assert.DoesNotContain(Permissions.BackupRestore, resolved.Permissions);
        Assert.DoesNotContain(Permissions.BackupRun, resolved.Permissions);
        Assert.DoesNotContain(Permissions.RolesManage, resolved.Permissions);
        Assert.Contains("drawer.open", resolved.Permissions);
    }

    [Fact]
    public void Unknown_keys_and_inactive_roles_grant_nothing()
    {
        var role = new Role { Permissions = ["pos.view", "discount.large", "no.such.key"] };
        var inactive = new Role { Permissions = ["users.manage"], IsActive = false };
        // Only "pos.view" survives: "discount.large" and "no.such.key" are dropped from the active
        // role, and the inactive role's "users.manage" adds nothing.
        Assert.Equal(["pos.view"], Resolve(role, inactive).Permissions);
    }

    [Fact]
    public void Discount_ceiling_is_the_highest_role_unless_the_user_overrides_it()
    {
        var low = new Role { MaxDiscountPercent = 10 };
        var high = new Role { MaxDiscountPercent = 25 };
        // Roles of 10 and 25 resolve to the larger, 25.
        Assert.Equal(25, Resolve(low, high).MaxDiscountPercent);
        var user = new User { RoleIds = [low.Id, high.Id], MaxDiscountPercent = 5 };
        // The user's own 5 replaces the role ceiling even though it is lower than both roles.
        Assert.Equal(5, SecurityRules.Resolve(user, [low, high]).MaxDiscountPercent);
    }
}
