/*
 * Builds the security page as a tabbed container. The users tab is added only when the caller
 * holds users.manage, and the roles tab is always added. Both lists declare their grid columns and
 * toolbar actions in the constructor, fetch rows from IUserService, and reload after a successful
 * change. Editing a user builds a FormVm and shows it in a FormDialogVm; the dialog's save
 * callback maps the fields into a UserEdit. Role changes need roles.manage, which is checked both
 * when actions are registered and again inside EditAsync. PermissionVm and PermissionGroupVm hold
 * localized, checkable permission entries grouped for display.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using GalreVik.App.Infrastructure;
using GalreVik.Application.Security;
using GalreVik.Domain.Security;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.DependencyInjection;

namespace GalreVik.App.ViewModels.Pages
{
    // ---------------------------------------------------------------
    //   USERS & ROLES  -> Security
    // ---------------------------------------------------------------
    public sealed class UsersPageVm : TabsPageVm
    {
        public UsersPageVm(IServiceProvider services, IAuthorizationService authz)
        {
            // ActivatorUtilities builds each tab from the container, so each list's own
            // constructor dependencies are resolved from the same services.
            if (authz.Has("users.manage"))
                Tabs.Add(ActivatorUtilities.CreateInstance<UsersListVm>(services));
            // Roles are reference data — readable to anyone who can
            // see users, editable only with roles.manage.
            Tabs.Add(ActivatorUtilities.CreateInstance<RolesVm>(services));
        }

        public override string TitleKey => "Nav.Users";
    }

    public sealed class UsersListVm : ListPageVm<UserRow>
    {
        private readonly IUserService _users;

        public UsersListVm(IUserService users)
        {
            _users = users;

            Columns.Add(Col("Users.Username", u => u.User.Username, 130, false, mono: true));
            Columns.Add(Col("Users.FullName", u => u.User.DisplayName(L.IsArabic), 0, true));
            Columns.Add(Col("Users.Roles", u => L.IsArabic ? u.RolesAr : u.RolesEn, 0, true));
            // Shows only whether a PIN hash exists, never the hash itself; a null hash reads as
            // No.
            Columns.Add(Col("Users.Pin", u => L.T(u.User.PinHash == null ? "Common.No" : "Common.Yes"), 70, false, CellAlign.Center));
            Columns.Add(Col("Users.Cards", u => u.NfcCards.ToString(), 70, false, CellAlign.Center));
            // A user who has never logged in, with a null LastLoginAt, gets an empty cell.
            Columns.Add(Col("Users.LastLogin", u => u.User.LastLoginAt is { } d ? Fmt.DateTime(d) : "", 140, false));
            // Locked wins over the active flag: a locked user shows Locked with the Bad tone even
            // if active; otherwise the cell shows Active/Ok or Inactive/Muted.
            Columns.Add(Col("Col.Status", u => u.IsLocked
                    ? L.T("Users.Locked")
                    : L.T(u.User.IsActive ? "Common.Active" : "Common.Inactive"),
                100, false,
                badge: u => u.IsLocked ? "Bad" : u.User.IsActive ? "Ok" : "Muted"));

            // Passing null opens the shared editor in create mode.
            Action("Users.Add", "\uE710", () => EditUserAsync(null), primary: true);
            SelectionAction("Common.Edit", "\uE70F", EditAsync);
            SelectionAction("Users.Unlock", "\uE785", async u =>
            {
                // The list reloads only when RunAsync reports success.
                if (await RunAsync(() => _users.UnlockAsync(u.User.Id), "Users.Unlocked"))
                    await LoadAsync();
            });
            SelectionAction("Users.ClearPin", "\uE74D", async u =>
            {
                // Cancelling the confirmation leaves the PIN untouched and skips the reload.
                if (!await Ui.ConfirmAsync(L.T("Users.ClearPin"), L.F("Users.ClearPinConfirm", u.User.Username))) return;
                if (await RunAsync(() => _users.ClearPinAsync(u.User.Id)))
                    await LoadAsync();
            });
        }

        public override string TitleKey => "Users.Users";

        protected override async Task<IEnumerable<UserRow>> FetchAsync() => await _users.GetUsersAsync();

        /// <summary>
        /// Inactive users are drawn muted but still listed.
        /// </summary>
        protected override bool IsMuted(UserRow item) => !item.User.IsActive;

        protected override Task EditAsync(UserRow item) => EditUserAsync(item);

        private async Task EditUserAsync(UserRow? row)
        {
            // Roles are fetched every time the editor opens, so the options match the current
            // roles.
            var roles = await _users.GetRolesAsync();
            var u = row?.User;

            // A per-user discount limit can never be entered above 100 percent.
            const decimal cap = 100;
            var form = new FormVm();
            var username = form.Add(new TextFieldVm { Label = L.T("Users.Username"), Required = true, Value = u?.Username ?? "", LeftToRight = true });
            var code = form.Add(new TextFieldVm { Label = L.T("Users.EmployeeCode"), Value = u?.EmployeeCode ?? "", LeftToRight = true });
            var fullName = form.Add(new TextFieldVm { Label = L.T("Users.FullNameEn"), Required = true, Value = u?.FullName ?? "" });
            var fullNameAr = form.Add(new TextFieldVm { Label = L.T("Users.FullNameAr"), Value = u?.FullNameAr ?? "" });
            var phone = form.Add(new TextFieldVm { Label = L.T("Col.Phone"), Value = u?.Phone ?? "", LeftToRight = true });
            // When no limit is stored the field starts empty, and NullableValue carries the value
            // back on save.
            var discount = form.Add(new NumberFieldVm
            {
                Label = L.T("Users.MaxDiscount"), Hint = L.T("Users.MaxDiscountHint"),
                Max = cap, Decimals = 2,
                Text = u?.MaxDiscountPercent is { } d ? Fmt.Number(d) : ""
            });

            form.Add(new SectionFieldVm { Label = L.T("Users.Roles") });
            var roleField = form.Add(new MultiChoiceFieldVm { Label = "", Required = true, Span = 2 });
            // Only active roles are offered. Each option starts checked when the edited user
            // already has that role, and none are checked in create mode.
            foreach (var r in roles.Where(r => r.IsActive))
                roleField.Options.Add(new CheckOption(r.Id, L.Name(r.NameEn, r.NameAr),
                    isChecked: u?.RoleIds.Contains(r.Id) ?? false));

            // For an existing user this section is a reset: a password is required only when
            // creating, and a blank password or PIN is sent as null.
            form.Add(new SectionFieldVm { Label = u == null ? L.T("Users.Credentials") : L.T("Users.ResetCredentials") });
            var password = form.Add(new PasswordFieldVm
            {
                Label = L.T("Users.Password"), Required = u == null,
                Hint = L.T("Users.PasswordHint")
            });
            var pin = form.Add(new PasswordFieldVm { Label = L.T("Users.Pin"), Hint = L.T("Users.PinHint") });
            // Must-change starts switched on every time the dialog opens, for new and existing
            // users alike.
            var mustChange = form.Add(new BoolFieldVm
            {
                Label = L.T("Users.MustChange"), Value = true
            });
            // New users default to active.
            var active = form.Add(new BoolFieldVm { Label = L.T("Common.Active"), Value = u?.IsActive ?? true });

            // The save delegate runs from the dialog and reads the field values at that moment.
            // Username and the English full name are sent as typed, while the other text fields
            // are trimmed.
            var result = await Ui.ShowAsync(new FormDialogVm(
                L.T(u == null ? "Users.Add" : "Users.Edit"), form,
                () => _users.SaveUserAsync(new UserEdit
                {
                    Id = u?.Id,
                    Username = username.Value,
                    FullName = fullName.Value,
                    FullNameAr = fullNameAr.Trimmed,
                    EmployeeCode = code.Trimmed,
                    Phone = phone.Trimmed,
                    RoleIds = [.. roleField.Selected<Guid>()],
                    IsActive = active.Value,
                    MaxDiscountPercent = discount.NullableValue,
                    Password = string.IsNullOrEmpty(password.Value) ? null : password.Value,
                    Pin = string.IsNullOrEmpty(pin.Value) ? null : pin.Value,
                    MustChangePassword = mustChange.Value
                })));

            // Only a true result reloads; a cancel or any other result leaves the list as it is.
            if (result is true) await LoadAsync();
        }
    }

    public sealed class RolesVm : ListPageVm<Role>
    {
        private readonly IUserService _users;
        private readonly IAuthorizationService _authz;

        public RolesVm(IUserService users, IAuthorizationService authz)
        {
            _users = users;
            _authz = authz;

            Columns.Add(Col("Col.Name", r => L.Name(r.NameEn, r.NameAr), 0, true));
            // Shows how many permissions a role has, not which ones.
            Columns.Add(Col("Roles.Permissions", r => r.Permissions.Count.ToString(), 110, false, CellAlign.Center));
            Columns.Add(Col("Roles.MaxDiscount", r => Fmt.Percent(r.MaxDiscountPercent), 120, false, CellAlign.End));
            Columns.Add(Col("Col.Type", r => L.T(r.IsSystem ? "Roles.System" : "Roles.Custom"), 110, false,
                badge: r => r.IsSystem ? "Muted" : "Info"));
            Columns.Add(Col("Col.Status", r => L.T(r.IsActive ? "Common.Active" : "Common.Inactive"), 100, false,
                badge: r => r.IsActive ? "Ok" : "Muted"));

            // Without roles.manage no add, edit, copy or delete actions are registered, so the tab
            // is read-only.
            if (authz.Has("roles.manage"))
            {
                // A role whose Id is Guid.Empty opens the editor for a new role.
                Action("Roles.Add", "\uE710", () => EditAsync(new Role { Id = Guid.Empty }), primary: true);
                SelectionAction("Common.Edit", "\uE70F", EditAsync);
                // Copy starts a new role with an empty Id and suffixed names. It carries over only
                // a separate copy of the permission list and the discount limit.
                SelectionAction("Roles.Copy", "\uE8C8", r => EditAsync(new Role
                {
                    Id = Guid.Empty, NameEn = r.NameEn + " (copy)", NameAr = r.NameAr + " (نسخة)",
                    Permissions = [.. r.Permissions], MaxDiscountPercent = r.MaxDiscountPercent
                }));
                SelectionAction("Common.Delete", "\uE74D", async r =>
                {
                    // Deletion needs a danger-styled confirmation, and the list reloads only if
                    // the delete succeeds.
                    if (!await Ui.ConfirmAsync(L.T("Roles.Delete"), L.F("Roles.DeleteConfirm", L.Name(r.NameEn, r.NameAr)), danger: true)) return;
                    if (await RunAsync(() => _users.DeleteRoleAsync(r.Id)))
                        await LoadAsync();
                });
            }
        }

        public override string TitleKey => "Users.Roles";

        protected override async Task<IEnumerable<Role>> FetchAsync() => await _users.GetRolesAsync();

        protected override bool IsMuted(Role item) => !item.IsActive;

        protected override async Task EditAsync(Role role)
        {
            // Repeats the permission check, so any route into EditAsync, not just the toolbar
            // actions, does nothing without roles.manage.
            if (!_authz.Has("roles.manage")) return;

            if (await Ui.ShowAsync(new RoleEditorDialogVm(role)) is true)
                await LoadAsync();
        }
    }

    public sealed partial class PermissionVm : ObservableObject
    {
        /// <summary>
        /// Sets the backing field directly, so construction raises no change notification.
        /// </summary>
        public PermissionVm(string key, bool isChecked)
        {
            Key = key;
            _isChecked = isChecked;
        }

        public string Key { get; }

        /// <summary>
        /// The label key is "Perm." plus the key; for example, users.manage looks up
        /// "Perm.users.manage".
        /// </summary>
        public string Name => Loc.Instance.T("Perm." + Key);

        /// <summary>
        /// The toolkit generates an IsChecked property from this field that raises change
        /// notifications.
        /// </summary>
        [ObservableProperty] private bool _isChecked;
    }

    public sealed class PermissionGroupVm(string key, IEnumerable<PermissionVm> items)
    {
        /// <summary>
        /// The title is looked up on every read, from "PermGroup." plus the group key.
        /// </summary>
        public string Title => Loc.Instance.T("PermGroup." + key);
        /// <summary>
        /// Items are copied into a list once, at construction, so later changes to the source
        /// sequence do not show here.
        /// </summary>
        public List<PermissionVm> Items { get; } = [.. items];
    }
}
