/*
 * Side-menu entries: NavItem carries a key, a title resource key, an icon, a page type and the
 * permissions that show it; NavGroup gathers items under a collapsible titled group. Titles are
 * looked up from Loc on every read. After a language switch, Relocalize raises change
 * notifications, and a group passes this on to its items.
 */
using GalreVik.App.Infrastructure;
using GalreVik.Application.Security;
using CommunityToolkit.Mvvm.ComponentModel;

namespace GalreVik.App.ViewModels;

/// <summary>بند قائمة جانبية (رئيسية أو فرعية).</summary>
public sealed partial class NavItem : ObservableObject
{
    /// <summary>
    /// Passing no permissions makes the item visible to every user.
    /// </summary>
    public NavItem(string key, string titleKey, string icon, Type pageType, params string[] permissions)
    {
        Key = key;
        TitleKey = titleKey;
        Icon = icon;
        PageType = pageType;
        Permissions = permissions;
    }

    public string Key { get; }
    public string TitleKey { get; }
    public string Icon { get; }
    public Type PageType { get; }
    public string[] Permissions { get; }

    /// <summary>
    /// Not cached, so a binding re-reads the current language whenever Title change is raised.
    /// </summary>
    public string Title => Loc.Instance.T(TitleKey);

    [ObservableProperty] private bool _isSelected;

    public void Relocalize() => OnPropertyChanged(nameof(Title));

    /// <summary>
    /// Any one listed permission is enough: an item needing "Reports" or "Admin" shows for a user
    /// with only "Admin".
    /// </summary>
    public bool Allowed(UserSession user) =>
        Permissions.Length == 0 || Permissions.Any(user.Has);
}

/// <summary>مجموعة قابلة للطي في القائمة الجانبية.</summary>
public sealed class NavGroup : ObservableObject
{
    public NavGroup(string titleKey, IEnumerable<NavItem> items)
    {
        TitleKey = titleKey;
        // ToList copies the items once, so later changes to the source sequence are not reflected.
        Items = items.ToList();
    }

    public string TitleKey { get; }
    public string Title => Loc.Instance.T(TitleKey);
    public List<NavItem> Items { get; }

    public void Relocalize()
    {
        OnPropertyChanged(nameof(Title));
        foreach (var item in Items) item.Relocalize();
    }
}
