/*
 * Shows the licence state held by LicenseService as bindable text, a status kind and a progress
 * percentage, and lets the user copy the machine code or activate a licence pasted into KeyInput
 * or read from a chosen file. Load reads the service state in the constructor and again after
 * every successful activation, so the bound properties follow the latest state. Every copy or
 * activation outcome ends in Say, which sets Message and MessageOk together for the view.
 */
using GalreVik.App.Infrastructure;
using GalreVik.Infrastructure.Licensing;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;

namespace GalreVik.App.ViewModels.Pages;

/// <summary>Panel de licencia embebido en la pestaña "Licencia" del menú de Configuración.</summary>
public sealed partial class LicensePanelVm : ObservableObject
{
    private readonly LicenseService _license;

    public LicensePanelVm(LicenseService license)
    {
        _license = license;
        Load();
    }

    /// <summary>
    /// Resolved on each access rather than cached, so text built after a culture change uses the
    /// new culture.
    /// </summary>
    private static Loc L => Loc.Instance;  // siempre la cultura actual

    public string MachineCode => _license.MachineCode;

    /// <summary>Pie de contacto del engine (cliente/soporte).</summary>
    public string? Contact => Edition.Contact is { } c ? L.F("License.Contact", c) : null;

    private void Load()
    {
        var s = _license.State;
        // The resource key is the status name appended to License.Status., giving one key per
        // LicenseStatus value.
        StatusText = L.T("License.Status." + s.Status);
        // Only Valid maps to Ok; the four listed statuses map to Warn, and any other status falls to
        // Bad.
        StatusKind = s.Status is LicenseStatus.Valid ? "Ok"
            : s.Status is LicenseStatus.Expired or LicenseStatus.Grace or LicenseStatus.ClockBack or LicenseStatus.Trial ? "Warn"
            : "Bad";
        // Ventana indefinida (sin fin): no hay fecha ni días que mostrar.
        var isLifetime = s.License is { } lt && LicenseRules.IsLifetime(lt);
        // A lifetime Valid licence shows the lifetime text instead of a day count; statuses outside
        // the listed ones leave DaysText null.
        DaysText = s.Status switch
        {
            LicenseStatus.Valid when isLifetime => L.T("License.Lifetime"),
            LicenseStatus.Valid or LicenseStatus.Expired or LicenseStatus.ClockBack or LicenseStatus.Trial => L.F("License.DaysLeft", s.DaysLeft),
            LicenseStatus.Grace => L.F("License.GraceLeft", s.DaysLeft),
            _ => null,
        };
        HasLicense = s.License is not null;
        if (s.License is not { } lic)
        {
            // With no licence, progress is shown only for the trial, as DaysLeft over 14
            // clamped to 0–100; for example, DaysLeft 7 gives 50.
            Progress = s.Status == LicenseStatus.Trial
                ? Math.Clamp(100.0 * s.DaysLeft / 14.0, 0, 100)
                : 0;
            return;
        }
        // The period counts both end days, so equal StartsOn and EndsOn give 1; Max keeps the
        // divisor at least 1 if EndsOn precedes StartsOn.
        var total = Math.Max(1, lic.EndsOn.DayNumber - lic.StartsOn.DayNumber + 1);
        // DaysLeft + 1 matches the inclusive total: on a 30-day period with DaysLeft 14, progress
        // is 100 * 15 / 30 = 50.
        Progress = isLifetime ? 100
            : s.Status is LicenseStatus.Valid or LicenseStatus.Expired
                ? Math.Clamp(100.0 * (s.DaysLeft + 1) / total, 0, 100) : 0;
        Customer = lic.Customer;
        Restaurant = lic.Restaurant;
        Period = isLifetime
            ? $"{lic.StartsOn:yyyy-MM-dd} → {L.T("License.Lifetime")}"
            : $"{lic.StartsOn:yyyy-MM-dd} → {lic.EndsOn:yyyy-MM-dd}";
        Devices = lic.Devices.ToString();
        LicenseId = lic.Id;
    }

    [RelayCommand]
    private void CopyCode()
    {
        try
        {
            // Any exception from the clipboard call is reported as an unexpected error instead of
            // escaping the command.
            System.Windows.Clipboard.SetText(MachineCode);
            Say(L.T("License.CodeCopied"), ok: true);
        }
        catch (Exception)
        {
            Say(L.T("Err.Unexpected"), ok: false);
        }
    }

    [ObservableProperty] private string _statusText = "", _statusKind = "Ok";  // Ok | Warn | Bad
    [ObservableProperty] private string? _daysText;
    [ObservableProperty] private double _progress;           // % restante del periodo
    [ObservableProperty] private bool _hasLicense;
    [ObservableProperty] private string _customer = "", _restaurant = "", _period = "", _devices = "", _licenseId = "";
    [ObservableProperty] private string _keyInput = "";      // pegar el código/archivo
    [ObservableProperty] private string? _message;
    [ObservableProperty] private bool _messageOk;

    [RelayCommand]
    private void Activate() => ActivateText(KeyInput);

    [RelayCommand]
    private void ChooseFile()
    {
        var dlg = new OpenFileDialog { Filter = "AG WELRAREN license (*.lic)|*.lic|All files (*.*)|*.*" };
        if (dlg.ShowDialog() != true) return;
        // Oversized files are rejected before reading; the size check and the read can still throw
        // IOException or UnauthorizedAccessException, which show the same invalid-licence message.
        try
        {
            // *.lic es un JSON pequeño firmado: un archivo de más de 64 KB no puede ser
            // una licencia y no se lee entero.
            if (new FileInfo(dlg.FileName).Length > 64 * 1024)
            {
                Say(L.T("Err.License.Invalid"), ok: false);
                return;
            }
            ActivateText(File.ReadAllText(dlg.FileName));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Say(L.T("Err.License.Invalid"), ok: false);
        }
    }

    /// <summary>
    /// Only a BusinessException from Activate becomes a message; because Activate throws before the
    /// following lines, KeyInput is cleared and the state reloaded only on success.
    /// </summary>
    private void ActivateText(string text)
    {
        try
        {
            var st = _license.Activate(text);
            KeyInput = "";
            Load();
            // The success message shows the lifetime text or the end date of the licence returned
            // by Activate.
            Say(L.F("License.Activated", LicenseRules.IsLifetime(st.License!) ? L.T("License.Lifetime") : st.License!.EndsOn.ToString("yyyy-MM-dd")), ok: true);
        }
        catch (Domain.Common.BusinessException ex)
        {
            Say(UiServices.Instance.ErrorText(ex), ok: false);
        }
    }

    private void Say(string text, bool ok) { Message = text; MessageOk = ok; }
}
