/*
 * Holds a list of sample accounts that the Generate command refills from the injected demo data
 * service, then reports success or the error text in Message.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalreVik.Application.Common;
using GalreVik.App.Infrastructure;

namespace GalreVik.App.ViewModels.Pages;

/// <summary>لوحة التجربة — تُولّد حسابات تجريبية.</summary>
public sealed partial class DemoPanelVm : ObservableObject
{
    private readonly IDemoDataService _demo;

    public DemoPanelVm(IDemoDataService demo)
    {
        _demo = demo;
        Accounts = new ObservableCollection<DemoAccount>();
    }

    public ObservableCollection<DemoAccount> Accounts { get; }

    [ObservableProperty] private string? _message;

    [RelayCommand]
    private async Task Generate()
    {
        try
        {
            var list = await _demo.GenerateAsync();
            // Clearing happens only after the await succeeds, so the previous accounts stay
            // visible when generation fails.
            Accounts.Clear();
            foreach (var acc in list) Accounts.Add(acc);
            Message = Loc.Instance.T("Demo.Generated");
        }
        catch (Exception ex)
        {
            // Any failure becomes a display message instead of propagating out of the command.
            Message = UiServices.Instance.ErrorText(ex);
        }
    }
}
