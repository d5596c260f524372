/*
 * Describes one settings sidebar entry: a fixed key and icon, a title looked up from its title key
 * on every read, and a bindable selection flag.
 */
using GalreVik.App.Infrastructure;
using CommunityToolkit.Mvvm.ComponentModel;

namespace GalreVik.App.ViewModels.Pages;

public sealed partial class SettingsSectionVm : ObservableObject
{
    private readonly string _titleKey;

    public SettingsSectionVm(string key, string titleKey, string icon)
    {
        _titleKey = titleKey;
        Key = key;
        Icon = icon;
    }

    public string Key { get; }
    public string Title => Loc.Instance.T(_titleKey);
    public string Icon { get; }
    [ObservableProperty] private bool _isSelected;
}
