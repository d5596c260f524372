/*
 * Sign-in view model that logs a user in by name and password, by PIN for a chosen user, or by NFC
 * card UID, then hands off to the shell's main screen. LoadAsync must run first: it fills the PIN
 * user list and subscribes to card scans. All three login routes go through DoAsync, which blocks
 * overlapping attempts, clears secrets after each try and stops listening for cards once login
 * succeeds. It also switches language, opens attendance, and restarts the app into a new demo or
 * the other data mode.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Text.Json;
using GalreVik.App.Infrastructure;
using GalreVik.App.ViewModels.Dialogs;
using GalreVik.Application.Abstractions;
using GalreVik.Application.Common;
using GalreVik.Application.Hardware;
using GalreVik.Application.Security;
using GalreVik.Domain.Settings;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace GalreVik.App.ViewModels;

/// <summary>Sign-in: name + password, pin + user, or NFC card (real or simulated).</summary>
public sealed partial class LoginVm(IAuthenticationService auth, ISettingsService settings,
    INfcReaderService nfc, IAppPaths paths, Func<ShellVm> shell) : ViewModelBase
{
    private readonly IAuthenticationService _auth = auth;
    private readonly ISettingsService _settings = settings;
    private readonly INfcReaderService _nfc = nfc;
    private readonly IAppPaths _paths = paths;
    private readonly Func<ShellVm> _shell = shell;

    /// <summary>
    /// Decides which input panel is active; card scans only trigger a login while this is Card.
    /// </summary>
    [ObservableProperty] private LoginMethod _method;
    [ObservableProperty] private string _username = "";
    [ObservableProperty] private string _password = "";
    [ObservableProperty] private string _pin = "";
    [ObservableProperty] private LoginUser? _selectedUser;
    [ObservableProperty] private string? _error;
    [ObservableProperty] private string _cardInput = "";

    public ObservableCollection<LoginUser> PinUsers { get; } = [];

    public bool AllowPin => _settings.Current<SecuritySettings>().AllowPinLogin;
    /// <summary>
    /// Card login needs both the security setting and a configured reader; with mode None it stays
    /// hidden even if the setting is on.
    /// </summary>
    public bool AllowCard => _settings.Current<SecuritySettings>().AllowNfcLogin && _nfc.Mode != NfcReaderMode.Disabled;
    public bool IsSimulation => _nfc.Mode == NfcReaderMode.Simulation;
    public bool IsKeyboardReader => _nfc.Mode == NfcReaderMode.KeyboardWedge;
    public bool IsDemo => _paths.IsDemo;  // show the jump to the real database?
    /// <summary>
    /// Picks the English or Arabic profile name for the current language, so ToggleLanguage must
    /// raise this again after switching.
    /// </summary>
    public string RestaurantName => L.Name(_settings.Current<RestaurantProfile>().NameEn, _settings.Current<RestaurantProfile>().NameAr);

    /// <summary>Shows the OTHER language — tapping it keeps the login screen open and switches.</summary>
    public string LanguageLabel => L.IsArabic ? "English" : "عربي";

    /// <summary>
    /// Can be called again on each visit; a failure listing users is only logged, leaving the PIN
    /// list empty while card scanning still gets hooked up.
    /// </summary>
    public async Task LoadAsync()
    {
        try
        {
            PinUsers.Clear();
            var users = await _auth.GetPinUsersAsync();
            // Users without a PIN are left out, so they never appear as PIN login choices.
            foreach (var u in users.Where(u => u.HasPin))
            {
                PinUsers.Add(u);
            }
        }
        catch (Exception ex)
        {
            Ui.Log?.Warn("Could not list users", ex: ex);
        }

        // Removing before adding keeps repeated LoadAsync calls from stacking handlers, which
        // would start one login per handler for a single tap.
        _nfc.CardScanned -= OnCard;
        _nfc.CardScanned += OnCard;
    }

    private void OnCard(object? sender, NfcCardScannedEventArgs e)
        => UiThread.Post(() =>
        {
            // The check runs on the UI thread; a scan while any dialog is open, or while another
            // method is selected, is dropped.
            if (Method == LoginMethod.Card && !Ui.HasDialogs)
            {
                _ = LoginCardAsync(e.Uid);
            }
        });

    [RelayCommand]
    private void SetMethod(LoginMethod method)
    {
        Method = method;
        Error = null;
    }

    [RelayCommand]
    private void ToggleLanguage()
    {
        L.Apply(L.IsArabic ? "en" : "ar");
        // The label shows the language being switched to, so it flips with every toggle.
        OnPropertyChanged(nameof(LanguageLabel));
        OnPropertyChanged(nameof(RestaurantName));
    }

    [RelayCommand]
    private Task Login() => DoAsync(() => _auth.LoginAsync(Username, Password));

    [RelayCommand]
    private void PinKey(string key)
    {
        Error = null;
        // "C" clears; "<" backspaces; anything else is a digit, 8 max.
        if (key == "C")
        {
            Pin = "";
        }
        else if (key == "<")
        {
            // For example, "123" becomes "12"; on an empty PIN it stays empty.
            Pin = Pin.Length > 0 ? Pin[..^1] : "";
        }
        else if (Pin.Length < 8)
        {
            Pin += key;
        }
    }

    [RelayCommand]
    private Task LoginPin()
    {
        if (SelectedUser is null)
        {
            Error = L.T("Login.SelectUser");
            return Task.CompletedTask;
        }

        return DoAsync(() => _auth.LoginWithPinAsync(SelectedUser.Id, Pin));
    }

    [RelayCommand]
    private async Task SimulateCard()
    {
        var uid = await Ui.ShowAsync<string?>(new PromptDialogVm(L.T("Nfc.SimulationTitle"), L.T("Nfc.SimulateUid"))) ;
        if (!string.IsNullOrWhiteSpace(uid))
        {
            _nfc.SimulateTap(uid);
        }
    }

    [RelayCommand]
    private Task Attendance() => Ui.ShowAsync(new AttendanceDialogVm(_nfc));

    [RelayCommand]
    private void SubmitCard()
    {
        // USB readers ending each read with Enter just log in — no second key press needed.
        if (!string.IsNullOrWhiteSpace(CardInput))
        {
            _nfc.SubmitKeyboardInput(CardInput);
        }

        CardInput = "";
    }

    private Task LoginCardAsync(string uid) => DoAsync(() => _auth.LoginWithCardAsync(uid));

    private async Task DoAsync(Func<Task<UserSession>> login)
    {
        // A second attempt arriving while one is running, such as a card tap during a password
        // login, is ignored rather than queued.
        if (IsBusy)
        {
            return;
        }

        Error = null;
        try
        {
            IsBusy = true;
            await login();
            // Both secrets are cleared whichever method was used, so no PIN or password is left
            // once the main screen opens.
            Password = Pin = "";
            // Unhooked before entering the main screen so later taps no longer try to log in from
            // a login screen that is no longer shown.
            _nfc.CardScanned -= OnCard;
            await _shell().EnterMainAsync();
        }
        catch (Exception ex)
        {
            // On failure the PIN and password are wiped, so the user must enter them again; the
            // username is kept.
            Error = Ui.ErrorText(ex);
            Pin = "";
            Password = "";
        }
        finally
        {
            IsBusy = false;
        }
    }

    public bool CanSwitchMode => !Edition.DemoOnly;

    /// <summary>Only the portable edition starts a new empty demo.</summary>
    public bool CanStartNewDemo => Edition.Portable;

    /// <summary>Starts a COMPLETELY NEW, empty demo and leaves this one EXACTLY as it is —
    /// the old data is never touched, not even inspected.</summary>
    [RelayCommand]
    private async Task StartNewDemo()
    {
        if (!CanStartNewDemo)
        {
            return;
        }

        // Two fields, each spanning two columns of the form; their trimmed text becomes the new
        // demo's Arabic and English names.
        var form = new FormVm();
        var nameAr = form.Add(new TextFieldVm { Label = L.T("NewDemo.NameAr"), Hint = L.T("NewDemo.NameHint"), Span = 2 });
        var nameEn = form.Add(new TextFieldVm { Label = L.T("NewDemo.NameEn"), LeftToRight = true, Span = 2 });
        var result = await Ui.ShowAsync(new FormDialogVm(L.T("NewDemo.Title"), form, () => Task.CompletedTask,
            width: 520, saveKey: "NewDemo.Start"));
        if (result is not true)
        {
            return;
        }

        // Cancelling either the form or this confirmation leaves everything unchanged and does not
        // restart.
        if (!await Ui.ConfirmAsync(L.T("NewDemo.Title"), L.T("NewDemo.Confirm")))
        {
            return;
        }

        try
        {
            // The marker file holds the two names as JSON with keys ar and en; if writing it
            // throws, the error is shown and no restart happens.
            File.WriteAllText(Edition.NewDemoMarker(_paths.Root),
                JsonSerializer.Serialize(new { ar = nameAr.Trimmed, en = nameEn.Trimmed }));
            App.Restart();
        }
        catch (Exception ex)
        {
            Error = Ui.ErrorText(ex);
        }
    }

    /// <summary>Restarts into the other mode: from the demo into the real database, or back.</summary>
    [RelayCommand]
    private void SwitchMode()
    {
        if (!CanSwitchMode)
        {
            return;
        }

        // Passes the opposite of the current mode, so a demo session restarts on the real database
        // and a real session restarts into the demo.
        App.RestartIn(!_paths.IsDemo);
    }
}
