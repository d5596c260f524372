/*
 * Clocks staff in or out from either a card tap or a chosen user's PIN, and shows the outcome as a
 * banner. Card taps arrive as reader-service events, including keyboard-wedge and simulated input
 * that is fed back through the same service; PIN clocks come from the keypad commands. Both paths
 * funnel into one busy-guarded routine that calls the attendance service and formats the result. A
 * five-second timer clears the banner and error after each attempt, and closing the dialog
 * unsubscribes from the reader.
 */
using System.Collections.ObjectModel;
using GalreVik.App.Infrastructure;
using GalreVik.App.ViewModels.Dialogs;
using GalreVik.Application.Hardware;
using GalreVik.Application.Security;
using GalreVik.Application.Staff;
using GalreVik.Domain.Settings;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;

namespace GalreVik.App.ViewModels;

/// <summary>
/// Front-door attendance: a card tap (or keyboard-wedge / simulated tap) or a user's POS
/// PIN clocks that person in or out, with a confirmation banner and total clocked till now.
/// </summary>
public sealed partial class AttendanceDialogVm : DialogVm
{
    private readonly INfcReaderService _nfc;
    private readonly IAttendanceService _attendance = Ui.Services.GetRequiredService<IAttendanceService>();

    /// <summary>Registered users, for the PIN path. Never panics if the list can't load.</summary>
    public ObservableCollection<LoginUser> PinUsers { get; } = new();
    [ObservableProperty] private bool _usePin;
    [ObservableProperty] private LoginUser? _selectedUser;
    [ObservableProperty] private string _pin = "";
    /// <summary>A confirmation banner about the last clock, cleared after a few seconds.</summary>
    [ObservableProperty] private string? _message;
    [ObservableProperty] private string _cardInput = "";
    /// <summary>
    /// Restarted after every clock attempt, so the banner or error stays five seconds from the
    /// latest attempt; the tick stops the timer so it fires only once.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _clear = new() { Interval = TimeSpan.FromSeconds(5) };

    public AttendanceDialogVm(INfcReaderService nfc)
    {
        _nfc = nfc;
        Title = L.T("Att.Title");
        _nfc.CardScanned += OnCard;
        _clear.Tick += (_, _) => { _clear.Stop(); Message = null; Error = null; };
        // Not awaited, so the constructor returns at once and the user list fills in later; with
        // no card reader, the PIN view is switched on after the load attempt, whether it succeeded
        // or not.
        _ = LoadUsersAsync();
    }
    public override double DialogWidth => 520;

    public bool IsSimulation => _nfc.Mode == NfcReaderMode.Simulation;
    public bool HasCardReader => _nfc.Mode != NfcReaderMode.Disabled;
    public bool IsKeyboardReader => _nfc.Mode == NfcReaderMode.KeyboardWedge;

    [RelayCommand]
    private void SubmitCard()
    {
        if (!string.IsNullOrWhiteSpace(CardInput))
            _nfc.SubmitKeyboardInput(CardInput);
        // Cleared even when blank input was skipped, so the box is ready for the next swipe.
        CardInput = "";
    }

    private async Task LoadUsersAsync()
    {
        try { foreach (var u in (await Ui.Services.GetRequiredService<IAuthenticationService>().GetPinUsersAsync()).Where(u => u.HasPin)) PinUsers.Add(u); }
        catch (Exception e) { Ui.Log?.Warn("Could not list users", ex: e); }
        if (!HasCardReader) UsePin = true;
    }

    /// <summary>A tap, through the reader service so a simulated or keyboard scan decodes
    /// exactly like a real one.</summary>
    private void OnCard(object? sender, NfcCardScannedEventArgs e)
    {
        // The listener stays subscribed for the dialog's lifetime; once it has closed, remove ourselves so the
        // singleton doesn't keep firing a gone dialog.
        if (Completion.IsCompleted) { _nfc.CardScanned -= OnCard; return; }
        // Scan events may arrive off the UI thread, so clocking is posted to it before any bound
        // property is touched.
        UiThread.Post(() => _ = ClockAsync(() => _attendance.ClockWithCardAsync(e.Uid)));
    }

    [RelayCommand] private void ShowCard() => UsePin = false;
    [RelayCommand] private void ShowPin() => UsePin = true;

    [RelayCommand] private void PinKey(string? key)
    {
        // "C" clears and "<" deletes the last digit; any other key appends while the PIN is under
        // eight characters, e.g. "1234" then "<" gives "123".
        if (key == "C") Pin = "";
        else if (key == "<") Pin = Pin.Length > 0 ? Pin[..^1] : "";
        else if (Pin.Length < 8) Pin += key;
    }

    [RelayCommand] private Task ClockPin()
    {
        if (SelectedUser == null) { Error = L.T("Login.SelectUser"); return Task.CompletedTask; }
        var user = SelectedUser.Id;
        var pin = Pin;
        // The PIN is captured, then cleared before the call, so the keypad is empty afterwards
        // whether the clock succeeds or fails.
        Pin = "";
        return ClockAsync(() => _attendance.ClockWithPinAsync(user, pin));
    }

    [RelayCommand]
    private async Task SimulateCard()
    {
        var uid = await Ui.ShowAsync<string>(new PromptDialogVm(L.T("Nfc.SimulationTitle"), L.T("Nfc.SimulateUid")));
        if (!string.IsNullOrWhiteSpace(uid)) _nfc.SimulateTap(uid); // the CardScanned handler clocks it
    }

    private async Task ClockAsync(Func<Task<AttendanceResult>> clock)
    {
        // A second tap or PIN that comes while a clock is running is dropped, not queued.
        if (IsBusy) return;
        Error = null;
        Message = null;
        try
        {
            IsBusy = true;
            var result = await clock();
            var name = result.Record.DisplayName(L.IsArabic);
            // A clock-in shows the in time; a clock-out shows the out time and the result's hours,
            // and expects ClockOut to be set on the record.
            Message = result.ClockedIn
                ? L.F("Att.In", name, Fmt.Time(result.Record.ClockIn))
                : L.F("Att.Out", name, Fmt.Time(result.Record.ClockOut!.Value), Fmt.Qty(result.Hours));
        }
        catch (Exception e) { Error = Ui.ErrorText(e); }
        finally { IsBusy = false; _clear.Stop(); _clear.Start(); }
    }
    /// <summary>
    /// Unsubscribing here stops later taps from clocking through a closed dialog; OnCard also
    /// removes itself if a tap arrives after completion.
    /// </summary>
    [RelayCommand] private void Done() { _nfc.CardScanned -= OnCard; _clear.Stop(); Cancel(); }
}
