/*
 * Drives the first-run setup form. Bound fields collect the restaurant and administrator details,
 * and the Complete command checks the password confirmation, sends a SetupRequest, signs in with
 * the same credentials and hands off to the shell. IsBusy brackets the async work, and any
 * exception becomes text in Error. The language toggle switches the language and refreshes its own
 * label.
 */
using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalreVik.App.Infrastructure;
using GalreVik.Application.Abstractions;
using GalreVik.Application.Security;

namespace GalreVik.App.ViewModels;

public sealed partial class SetupVm : ViewModelBase
{
    private readonly IAuthenticationService _auth;
    private readonly IAppPaths _paths;
    /// <summary>
    /// This is a factory rather than an instance, and it is invoked only after setup and login
    /// succeed.
    /// </summary>
    private readonly Func<ShellVm> _shell;

    [ObservableProperty] private string _restaurantNameEn = "";
    [ObservableProperty] private string _restaurantNameAr = "";
    [ObservableProperty] private string _fullName = "";
    [ObservableProperty] private string _username = "admin";
    [ObservableProperty] private string _password = "";
    [ObservableProperty] private string _confirmPassword = "";
    [ObservableProperty] private string? _pin = "";
    [ObservableProperty] private string? _error;

    public SetupVm(IAuthenticationService auth, IAppPaths paths, Func<ShellVm> shell)
    {
        _auth = auth;
        _paths = paths;
        _shell = shell;
    }

    /// <summary>True when the current data root is the disposable sample.</summary>
    public bool IsDemo => _paths.IsDemo;

    /// <summary>Text of the in-place language toggle (shows the other language).</summary>
    public string LanguageLabel => L.IsArabic ? "English" : "عربي";

    [RelayCommand]
    private void ToggleLanguage()
    {
        L.Apply(L.IsArabic ? "en" : "ar");
        // LanguageLabel is computed from L, so its bindings only refresh when this change is
        // raised by hand.
        OnPropertyChanged(nameof(LanguageLabel));
    }

    [RelayCommand]
    private async Task Complete()
    {
        Error = null;
        // A mismatch stops here, before IsBusy is set or any service is called.
        if (Password != ConfirmPassword) { Error = L.T("Err.Password.Mismatch"); return; }
        try
        {
            IsBusy = true;
            await _auth.CompleteSetupAsync(new SetupRequest
            {
                RestaurantNameEn = RestaurantNameEn,
                RestaurantNameAr = RestaurantNameAr,
                AdminFullName = FullName,
                AdminUsername = Username,
                Password = Password,
                Pin = string.IsNullOrWhiteSpace(Pin) ? null : Pin,
                Language = L.Language
            });
            // Login uses the credentials just created, so it must run after setup completes.
            await _auth.LoginAsync(Username, Password);
            // Secrets are cleared only when both calls succeed; if either fails they stay filled
            // for a retry.
            Password = ConfirmPassword = Pin = "";
            await _shell().EnterMainAsync();
        }
        catch (Exception ex) { Error = Ui.ErrorText(ex); }
        finally { IsBusy = false; }
    }
}
