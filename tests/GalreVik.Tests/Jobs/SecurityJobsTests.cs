/*
 * Jobs through the services the program registers (TestHost): first-run setup,
 * sign-in by password, PIN and card with lockout, own password/PIN change, logout,
 * language switch, attendance, users, roles, NFC cards and manager
 * approval, called as the view models call them.
 */
using GalreVik.Application.Abstractions;
using GalreVik.Application.Cash;
using GalreVik.Application.Common;
using GalreVik.Application.Hardware;
using GalreVik.Application.Orders;
using GalreVik.Application.Security;
using GalreVik.Application.Staff;
using GalreVik.Domain.Audit;
using GalreVik.Domain.Common;
using GalreVik.Domain.Orders;
using GalreVik.Domain.Security;
using GalreVik.Domain.Settings;
using GalreVik.Domain.Staff;

namespace GalreVik.Tests.Jobs;

/// <summary>
/// Each test starts its own TestHost, where the administrator is already set up and signed in.
/// Anything a test signs in or saves lasts only for that host.
/// </summary>
public sealed class SecurityJobsTests
{
    [Fact]
    public async Task Setup_creates_the_administrator_restaurant_and_language_once()
    {
        await using var host = await TestHost.StartAsync();
        var auth = host.Get<IAuthenticationService>();
        // TestHost has already finished first-run setup, so no setup is required and the admin
        // session holds the roles-manage right.
        Assert.False(await auth.IsSetupRequiredAsync());
        Assert.True(host.Get<ISessionContext>().Require().Has(Permissions.RolesManage));
        var settings = host.Get<ISettingsService>();
        Assert.Equal((TestHost.RestaurantName, "en"), (settings.Current<RestaurantProfile>().NameEn, settings.Current<AppearanceSettings>().Language));
        Assert.Single(await host.Audit("FirstRunSetup"));

        var again = new SetupRequest { RestaurantNameEn = "X", AdminUsername = "other", AdminFullName = "O", Password = "Passw0rd!x" };
        await host.Refused("Err.Setup.AlreadyDone", () => auth.CompleteSetupAsync(again));
        // A request missing the admin's full name fails with Err.Required even though setup is
        // already done, so field validation comes before the already-done check.
        await host.Refused("Err.Required", () => auth.CompleteSetupAsync(new SetupRequest
            { RestaurantNameEn = "X", AdminUsername = "other", Password = "Passw0rd!x" }));
    }

    [Fact]
    public async Task Sign_in_by_password_pin_and_card()
    {
        await using var host = await TestHost.StartAsync();
        var auth = host.Get<IAuthenticationService>();
        var sara = await host.AddUserAsync("sara", "Cashier123", pin: "2468");
        // TapAsync returns the UID as the reader reported it, and that value is what gets
        // assigned.
        var uid = await host.TapAsync("04A1B2C3");
        await host.Get<INfcCardService>().AssignAsync(uid, sara.Id, null);

        Assert.Contains(await auth.GetPinUsersAsync(), u => u.Id == sara.Id && u.HasPin);
        Assert.Equal(("sara", AuthMethod.Pin), Who(await auth.LoginWithPinAsync(sara.Id, "2468")));
        Assert.Equal(("sara", AuthMethod.Nfc), Who(await auth.LoginWithCardAsync(uid)));
        // "SARA" signs in as sara, so the username is matched regardless of case.
        Assert.Equal(("sara", AuthMethod.Password), Who(await auth.LoginAsync("SARA", "Cashier123")));
        await host.Refused("Err.Login.Invalid", () => auth.LoginWithPinAsync(sara.Id, "1357"));
        await host.Refused("Err.Nfc.UnknownCard", () => auth.LoginWithCardAsync("04FFFFFF"));

        static (string, AuthMethod) Who(UserSession s) => (s.Username, s.Method);
    }

    [Fact]
    public async Task Failures_count_lock_the_account_persist_and_unlock_lets_in()
    {
        await using var host = await TestHost.StartAsync();
        var security = host.Get<ISettingsService>().Copy<SecuritySettings>();
        // A threshold of 3 means the third failure in a row locks the account.
        security.LockoutThreshold = 3;
        await host.Get<ISettingsService>().SaveAsync(security);
        var sara = await host.AddUserAsync("sara", "Cashier123");
        var auth = host.Get<IAuthenticationService>();

        await host.Refused("Err.Login.Invalid", () => auth.LoginAsync("sara", "wrong1"));
        await host.Refused("Err.Login.Invalid", () => auth.LoginAsync("sara", "wrong2"));
        Assert.Equal(2, (await host.Get<IDataStore>().GetRequiredAsync<User>(sara.Id)).FailedAttempts);
        // The third failure reports Locked instead of Invalid, and the correct password that
        // follows is refused too while LockedUntil is set.
        await host.Refused("Err.Login.Locked", () => auth.LoginAsync("sara", "wrong3"));
        await host.Refused("Err.Login.Locked", () => auth.LoginAsync("sara", "Cashier123"));
        Assert.NotNull((await host.Get<IDataStore>().GetRequiredAsync<User>(sara.Id)).LockedUntil);
        Assert.Single(await host.Audit("AccountLocked"));
        // All three failures are audited, including the one that triggered the lock.
        Assert.Equal(3, (await host.Audit("LoginFailed")).Count(a => a.UserId == sara.Id));

        // Unlocking needs an administrator, so the admin signs in again first.
        await host.SignInAsync(TestHost.AdminUsername, TestHost.AdminPassword);
        await host.Get<IUserService>().UnlockAsync(sara.Id);
        Assert.Equal("sara", (await auth.LoginAsync("sara", "Cashier123")).Username);
    }

    [Fact]
    public async Task Forced_first_password_change_then_own_pin_change()
    {
        await using var host = await TestHost.StartAsync();
        var cashier = (await host.Get<IUserService>().GetRolesAsync()).First(r => r.SystemKey == SystemRoles.Cashier);
        // A user created through SaveUserAsync with a password has to change it at first sign-in,
        // as the session below shows.
        var sara = await host.Get<IUserService>().SaveUserAsync(new UserEdit
            { Username = "sara", FullName = "Sara", Password = "Cashier123", RoleIds = [cashier.Id] });
        var auth = host.Get<IAuthenticationService>();
        var session = await auth.LoginAsync("sara", "Cashier123");
        Assert.True(session.MustChangePassword);

        // ChangePasswordAsync works on the signed-in user, sara, and checks the current password
        // first.
        await host.Refused("Err.Password.CurrentWrong", () => auth.ChangePasswordAsync("Cashier999", "NewPass456"));
        await host.Refused("Err.Password.SameAsOld", () => auth.ChangePasswordAsync("Cashier123", "Cashier123"));
        await auth.ChangePasswordAsync("Cashier123", "NewPass456");
        // The session object already in hand is updated in place, so its flag clears without a new
        // sign-in.
        Assert.False(session.MustChangePassword);
        // Setting your own PIN requires your current password, which is now the new one.
        await auth.ChangeOwnPinAsync("NewPass456", "4321");

        Assert.False((await auth.LoginAsync("sara", "NewPass456")).MustChangePassword);
        await host.Refused("Err.Login.Invalid", () => auth.LoginAsync("sara", "Cashier123"));
        Assert.Equal("sara", (await auth.LoginWithPinAsync(sara.Id, "4321")).Username);
    }

    [Fact]
    public async Task Logout_ends_the_session_once_and_is_audited()
    {
        await using var host = await TestHost.StartAsync();
        var auth = host.Get<IAuthenticationService>();
        await auth.LogoutAsync();
        // A second logout with no session open does nothing, so only one Logout is audited.
        await auth.LogoutAsync();
        Assert.Null(host.Get<ISessionContext>().Current);
        Assert.Equal(TestHost.AdminUsername, Assert.Single(await host.Audit("Logout")).UserName);
    }

    [Fact]
    public async Task Language_switch_is_saved_published_and_kept_after_a_restart()
    {
        await using var first = await TestHost.StartAsync();
        var changed = new List<string>();
        using var _ = first.Get<IEventBus>().Subscribe<SettingsChanged>(e => changed.Add(e.Section));
        var settings = first.Get<ISettingsService>();
        var appearance = settings.Copy<AppearanceSettings>();
        appearance.Language = "ar";
        await settings.SaveAsync(appearance);
        // Saving raises exactly one SettingsChanged event, which names the section by its type
        // name.
        Assert.Equal([nameof(AppearanceSettings)], changed);

        // The restarted host reads the saved data, so the language comes from storage rather than
        // from memory.
        await using var second = await first.RestartAsync();
        Assert.Equal("ar", second.Get<ISettingsService>().Current<AppearanceSettings>().Language);
    }

    [Fact]
    public async Task Clock_in_by_pin_and_out_by_card_refusing_a_second_tap_within_a_minute()
    {
        await using var host = await TestHost.StartAsync();
        var ali = await host.AddUserAsync("ali", "Waiter123", SystemRoles.Waiter, "3579");
        var uid = await host.TapAsync("04A1B2C3");
        await host.Get<INfcCardService>().AssignAsync(uid, ali.Id, null);
        // Clocking in and out is done with no user signed in, by PIN or card alone.
        await host.Get<IAuthenticationService>().LogoutAsync();
        var attendance = host.Get<IAttendanceService>();

        await host.Refused("Err.Login.Invalid", () => attendance.ClockWithPinAsync(ali.Id, "1111"));
        Assert.Single(await host.Audit("ClockFailed"));
        var clockIn = await attendance.ClockWithPinAsync(ali.Id, "3579");
        Assert.True(clockIn.ClockedIn);
        // A tap right after clocking in counts as too soon.
        await host.Refused("Err.Att.TooSoon", () => attendance.ClockWithCardAsync(uid));

        await host.Get<IDataStore>().TransactAsync(async tx =>
        {
            var record = await tx.GetRequiredAsync<AttendanceRecord>(clockIn.Record.Id);
            // Moving the clock-in time back 2 minutes directly in the store gets past the
            // one-minute guard without waiting.
            record.ClockIn = record.ClockIn.AddMinutes(-2);
            tx.Update(record);
        });
        var clockOut = await attendance.ClockWithCardAsync(uid);
        // Two minutes is 0.0333 hours, which is reported as 0.03. Clocking out closes the same
        // open record.
        Assert.Equal((false, 0.03m, (AuthMethod?)AuthMethod.Nfc), (clockOut.ClockedIn, clockOut.Hours, clockOut.Record.ClockOutMethod));
        Assert.Equal(clockIn.Record.Id, clockOut.Record.Id);
    }

    [Fact]
    public async Task Users_are_added_given_other_roles_reset_and_their_pin_cleared()
    {
        await using var host = await TestHost.StartAsync();
        var users = host.Get<IUserService>();
        var sara = await host.AddUserAsync("sara", "Cashier123", pin: "2468");
        // AddUserAsync without a role gives the user the Cashier role.
        Assert.Equal("Cashier", (await users.GetUsersAsync()).Single(r => r.User.Id == sara.Id).RolesEn);
        // Usernames are unique regardless of case.
        await host.Refused("Err.User.Duplicate", () => host.AddUserAsync("SARA", "Cashier123"));

        var waiter = (await users.GetRolesAsync()).First(r => r.SystemKey == SystemRoles.Waiter);
        // Saving with a new role list replaces the old roles, so the session below shows Waiter
        // alone. The reset password is marked as not needing a change.
        await users.SaveUserAsync(new UserEdit
            { Id = sara.Id, Username = "sara", FullName = "Sara", RoleIds = [waiter.Id], Password = "Reset1234", MustChangePassword = false });
        await users.ClearPinAsync(sara.Id);

        Assert.DoesNotContain(await host.Get<IAuthenticationService>().GetPinUsersAsync(), u => u.Id == sara.Id && u.HasPin);
        var session = await host.SignInAsync("sara", "Reset1234");
        Assert.Equal(["Waiter"], session.RoleNamesEn);
    }

    [Fact]
    public async Task The_last_administrator_can_not_lose_the_role_or_be_deactivated()
    {
        await using var host = await TestHost.StartAsync();
        var users = host.Get<IUserService>();
        var roles = await users.GetRolesAsync();
        Guid RoleId(string key) => roles.First(r => r.SystemKey == key).Id;
        var admin = host.Get<ISessionContext>().Require();
        UserEdit Admin(bool active, params Guid[] roleIds) =>
            new() { Id = admin.UserId, Username = admin.Username, FullName = admin.FullName, IsActive = active, RoleIds = [.. roleIds] };

        // Swapping the only administrator's role for Manager is refused.
        await host.Refused("Err.User.LastAdministrator", () => users.SaveUserAsync(Admin(true, RoleId(SystemRoles.Manager))));
        // While signed in as the admin, deactivating your own account is refused for that reason
        // first.
        await host.Refused("Err.User.CannotDeactivateSelf", () => users.SaveUserAsync(Admin(false, RoleId(SystemRoles.Administrator))));
        var boss = await host.AddUserAsync("boss", "Manager123", SystemRoles.Manager);
        await host.SignInAsync("boss", "Manager123");
        // Signed in as a manager, deactivating the only administrator is refused.
        await host.Refused("Err.User.LastAdministrator", () => users.SaveUserAsync(Admin(false, RoleId(SystemRoles.Administrator))));
        // A manager sets a manager's PIN, but not the administrator's, which would let them sign in as one.
        await users.SaveUserAsync(new UserEdit { Id = boss.Id, Username = "boss", FullName = "boss", RoleIds = [RoleId(SystemRoles.Manager)], Pin = "8642" });
        // The manager may set a PIN on the manager account but not on the administrator's, so that
        // save is refused.
        await host.Refused("Err.Permission", () => users.SaveUserAsync(new UserEdit
            { Id = admin.UserId, Username = admin.Username, FullName = admin.FullName, RoleIds = [RoleId(SystemRoles.Administrator)], Pin = "9753" }));
        // None of the refused saves changed the administrator.
        Assert.True((await host.Get<IDataStore>().GetRequiredAsync<User>(admin.UserId)).IsActive);

        // With a second administrator the first may step down.
        await host.SignInAsync(TestHost.AdminUsername, TestHost.AdminPassword);
        await host.AddUserAsync("root2", "Admin5678", SystemRoles.Administrator);
        // With root2 as a second administrator, the first may drop the Administrator role.
        await users.SaveUserAsync(Admin(true, RoleId(SystemRoles.Manager)));
    }

    [Fact]
    public async Task Roles_are_saved_from_the_permission_grid_and_system_or_used_roles_are_not_deleted()
    {
        await using var host = await TestHost.StartAsync();
        var users = host.Get<IUserService>();
        var roles = await users.GetRolesAsync();
        var cashier = roles.First(r => r.SystemKey == SystemRoles.Cashier);

        var senior = await users.SaveRoleAsync(new Role
            { NameEn = "Senior cashier", Permissions = [.. cashier.Permissions, Permissions.DiscountOverride], MaxDiscountPercent = 15 });
        var everything = await users.SaveRoleAsync(new Role
            { NameEn = "Everything", Permissions = [.. Permissions.Groups.SelectMany(g => g.Permissions)] });
        // A role given every permission from the groups holds the same set as Permissions.All.
        Assert.Equal(Permissions.All.Order(), everything.Permissions.Order());
        var admin = roles.First(r => r.SystemKey == SystemRoles.Administrator);
        admin.Permissions = [];
        // The Administrator role comes back with every permission even after it is saved with
        // none.
        Assert.Equal(Permissions.All.Count, (await users.SaveRoleAsync(admin)).Permissions.Count);
        // Permission names outside the known list are refused.
        await host.Refused("Err.Role.UnknownPermission", () => users.SaveRoleAsync(new Role { NameEn = "Bad", Permissions = ["discount.large"] }));

        var sara = await host.AddUserAsync("sara", "Cashier123");
        await users.SaveUserAsync(new UserEdit { Id = sara.Id, Username = "sara", FullName = "Sara", RoleIds = [senior.Id] });
        // System roles cannot be deleted, and a custom role that sara holds is refused as in use.
        // The unused Everything role deletes without trouble.
        await host.Refused("Err.Role.System", () => users.DeleteRoleAsync(cashier.Id));
        await host.Refused("Err.Role.InUse", () => users.DeleteRoleAsync(senior.Id));
        await users.DeleteRoleAsync(everything.Id);
        Assert.DoesNotContain(await users.GetRolesAsync(), r => r.Id == everything.Id);

        var session = await host.SignInAsync("sara", "Cashier123");
        // Sara's session takes the override right and the 15% limit from the custom role.
        Assert.True(session.Has(Permissions.DiscountOverride));
        Assert.Equal(15, session.MaxDiscountPercent);
    }

    [Fact]
    public async Task Cards_are_enrolled_tested_disabled_enabled_and_removed()
    {
        await using var host = await TestHost.StartAsync();
        var cards = host.Get<INfcCardService>();
        var auth = host.Get<IAuthenticationService>();
        var ali = await host.AddUserAsync("ali", "Waiter123", SystemRoles.Waiter);
        // The reader reports a colon-separated, lower-case UID in the normalized form used below,
        // as 04A1B2C3.
        var uid = await host.TapAsync("04:a1:b2:c3");
        // A UID of three hex digits is refused as invalid.
        await host.Refused("Err.Nfc.InvalidUid", () => cards.AssignAsync("0A1", ali.Id, null));

        var card = await cards.AssignAsync(uid, ali.Id, "Front");
        var row = Assert.Single(await cards.GetCardsAsync());
        // The hint shows only the last four hex digits after a left-to-right mark, and the masked
        // part is bullets.
        Assert.Equal(("\u200E••••B2C3", "Front", "ali", "Waiter"), (row.Card.UidHint, row.Card.Label, row.UserName, row.RolesEn));
        Assert.Equal(card.Id, (await cards.IdentifyAsync("04A1B2C3"))!.Card.Id);
        await host.Refused("Err.Nfc.AlreadyAssigned", () => cards.AssignAsync("04A1B2C3", ali.Id, null));

        await cards.SetStatusAsync(card.Id, NfcCardStatus.Disabled);
        // A disabled card is treated as unknown at sign-in.
        await host.Refused("Err.Nfc.UnknownCard", () => auth.LoginWithCardAsync(uid));
        await cards.SetStatusAsync(card.Id, NfcCardStatus.Active);
        Assert.Equal("ali", (await auth.LoginWithCardAsync(uid)).Username);

        // Signing in by card made ali the current user, so the admin signs back in before removing
        // the card.
        await host.SignInAsync(TestHost.AdminUsername, TestHost.AdminPassword);
        await cards.SetStatusAsync(card.Id, NfcCardStatus.Removed);
        Assert.Empty(await cards.GetCardsAsync());
        Assert.Null(await cards.IdentifyAsync(uid));
        // A removed card is gone from the list and from identification, and it cannot be made
        // active again.
        await host.Refused("Err.Nfc.Removed", () => cards.SetStatusAsync(card.Id, NfcCardStatus.Active));
        await host.Refused("Err.Nfc.UnknownCard", () => auth.LoginWithCardAsync(uid));
    }

    [Fact]
    public async Task A_cashiers_large_discount_is_approved_once_by_a_managers_pin()
    {
        await using var host = await TestHost.StartAsync();
        var boss = await host.AddUserAsync("boss", "Manager123", SystemRoles.Manager, "1357");
        await host.AddUserAsync("sara", "Cashier123");
        await host.SignInAsync("sara", "Cashier123");
        await host.Get<IShiftService>().OpenAsync(0, null);
        var orders = host.Get<IOrderService>();
        var order = await orders.CreateAsync(new NewOrderRequest { Type = OrderType.Takeaway });
        // Ten percent is above the cashier's limit, given in CashierAsync as 5%, so it needs
        // DiscountOverride.
        var tenPercent = new DiscountInfo { Kind = DiscountKind.Percent, Value = 10, ReasonCode = "other" };

        var asked = await Assert.ThrowsAsync<AuthorizationRequiredException>(() => orders.SetOrderDiscountAsync(order.Id, tenPercent));
        Assert.Equal([Permissions.DiscountOverride], asked.Permissions);
        var approvals = host.Get<IManagerApprovalService>();
        // The boss appears among the approvers with a PIN, as the approval dialog would list them.
        Assert.Contains(await approvals.GetApproversAsync(asked.Permissions), a => a.Id == boss.Id && a.HasPin);
        ApprovalRequest Pin(string pin) => new() { Permissions = asked.Permissions, Method = AuthMethod.Pin, UserId = boss.Id, Secret = pin, Reason = "regular" };
        await host.Refused("Err.Approval.Invalid", () => approvals.ApproveAsync(Pin("2468")));
        var token = await approvals.ApproveAsync(Pin("1357"));

        // The discount records the boss as the approver, and the audit entry does the same.
        order = await orders.SetOrderDiscountAsync(order.Id, tenPercent, token);
        Assert.Equal(((Guid?)boss.Id, 10m), (order.Discount!.AuthorizedBy, order.Discount.Value));
        Assert.Equal(boss.Id, Assert.Single(await host.Audit("LargeDiscount")).AuthorizedById);
        // A token already used for this approval is not accepted a second time.
        await Assert.ThrowsAsync<AuthorizationRequiredException>(() => orders.SetOrderDiscountAsync(order.Id, tenPercent, token));
    }

    [Fact]
    public async Task Approval_by_password_or_card_as_settings_allow_and_only_by_a_holder_of_the_rights()
    {
        await using var host = await TestHost.StartAsync();
        var ali = await host.AddUserAsync("ali", "Waiter123", SystemRoles.Waiter, "3579");
        var admin = host.Get<ISessionContext>().Require().UserId;
        var uid = await host.TapAsync("04A1B2C3");
        await host.Get<INfcCardService>().AssignAsync(uid, admin, null);
        var security = host.Get<ISettingsService>().Copy<SecuritySettings>();
        // Turning off PIN approval leaves card and password as the only methods.
        security.ManagerAuthByPin = false;
        await host.Get<ISettingsService>().SaveAsync(security);
        await host.AddUserAsync("sara", "Cashier123");
        await host.SignInAsync("sara", "Cashier123");
        var approvals = host.Get<IManagerApprovalService>();
        var authz = host.Get<IAuthorizationService>();
        string[] wanted = [Permissions.RefundExecute];
        ApprovalRequest Ask(AuthMethod method, string? user = null, string? secret = null, string? card = null, Guid? id = null) =>
            new() { Permissions = wanted, Method = method, Username = user, Secret = secret, CardUid = card, UserId = id, Reason = "r" };

        Assert.Equal([AuthMethod.Nfc, AuthMethod.Password], approvals.AllowedMethods());
        await host.Refused("Err.Approval.MethodDisabled", () => approvals.ApproveAsync(Ask(AuthMethod.Pin, secret: "3579", id: ali.Id)));
        // A correct password is not enough if its holder lacks the requested right.
        await host.Refused("Err.Approval.NoPermission", () => approvals.ApproveAsync(Ask(AuthMethod.Password, "ali", "Waiter123")));
        // Without a token, Require raises the request for approval.
        Assert.Throws<AuthorizationRequiredException>(() => authz.Require(null, wanted));

        // " ADMIN " resolves to the administrator, so the username is matched after trimming and
        // regardless of case.
        var byPassword = await approvals.ApproveAsync(Ask(AuthMethod.Password, " ADMIN ", TestHost.AdminPassword));
        // A token approved for refund.execute does not cover payment.cancel.
        Assert.Throws<AuthorizationRequiredException>(() => authz.Require(byPassword, Permissions.PaymentCancel));
        byPassword = await approvals.ApproveAsync(Ask(AuthMethod.Password, " ADMIN ", TestHost.AdminPassword));
        Assert.Equal(admin, authz.Require(byPassword, wanted)!.ApproverId);
        var byCard = await approvals.ApproveAsync(Ask(AuthMethod.Nfc, card: uid));
        Assert.Equal(AuthMethod.Nfc, authz.Require(byCard, wanted)!.Method);
        // The card token has already passed one check, so a second check with it fails.
        Assert.Throws<AuthorizationRequiredException>(() => authz.Require(byCard, wanted));
    }
}

/// <summary>Setup and checks the security job tests share.</summary>
static class SecurityJobs
{
    /// <summary>Asserts the call is refused with the business code <paramref name="code"/>.</summary>
    public static async Task Refused(this TestHost host, string code, Func<Task> call) =>
        Assert.Equal(code, (await Assert.ThrowsAnyAsync<BusinessException>(call)).Code);

    /// <summary>
    /// Returns every audit entry with the given action, in whatever order the store gives them.
    /// </summary>
    public static Task<List<AuditLog>> Audit(this TestHost host, string action) =>
        host.Get<IDataStore>().QueryAsync<AuditLog>(a => a.Action == action);

    /// <summary>Puts the reader in Simulation mode (as the hardware page and App.ApplySettings do) and taps a card;
    /// returns the UID the reader reported, as the scan dialogs receive it.</summary>
    public static async Task<string> TapAsync(this TestHost host, string uid)
    {
        // Saves the Simulation mode first and then configures the reader from the current
        // settings, so the reader runs in the mode just stored.
        var settings = host.Get<ISettingsService>();
        var reader = host.Get<INfcReaderService>();
        var nfc = settings.Copy<NfcSettings>();
        nfc.Mode = NfcReaderMode.Simulation;
        await settings.SaveAsync(nfc);
        reader.Configure(settings.Current<NfcSettings>());
        string? read = null;
        void OnCard(object? s, NfcCardScannedEventArgs e) => read = e.Uid;
        // The handler is attached only for this tap, and read is returned right after SimulateTap.
        // This relies on CardScanned being raised during the call.
        reader.CardScanned += OnCard;
        reader.SimulateTap(uid);
        reader.CardScanned -= OnCard;
        return read!;
    }
}
