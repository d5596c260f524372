/*
 * Backs the dialog screens with view models that each set a title, collect input through bound
 * properties and commands, and end by calling Close with a result. The manager dialog loads
 * allowed methods and PIN-holding approvers from the approval service and listens for reader card
 * scans. It sends one ApprovalRequest that must carry a reason, and a successful call closes with
 * the returned token. The password and PIN dialogs pass their fields to the authentication service
 * and show its error text on failure. OptionVm holds one modifier option's quantity, where zero
 * means not selected.
 */
using System.Collections.ObjectModel;
using GalreVik.Application.Hardware;
using GalreVik.Application.Security;
using GalreVik.App.Infrastructure;
using GalreVik.Domain.Menu;
using GalreVik.Domain.Security;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;

namespace GalreVik.App.ViewModels.Dialogs;

// ── مصادقة المدير ──────────────────────────────────────────────────────────
public sealed partial class ManagerAuthDialogVm : DialogVm
{
    private readonly IManagerApprovalService _approvals;
    private readonly INfcReaderService _nfc;
    private readonly IReadOnlyList<string> _permissions;
    private readonly string? _context;

    public ObservableCollection<AuthMethod> Methods { get; } = new();
    public ObservableCollection<ApproverInfo> Approvers { get; } = new();

    [ObservableProperty] private AuthMethod _method;
    [ObservableProperty] private string _username = "";
    [ObservableProperty] private string _secret = "";
    [ObservableProperty] private string _reason = "";
    [ObservableProperty] private string _cardInput = "";
    /// <summary>
    /// PIN approvals send only this approver's Id; with none chosen the request carries a null
    /// UserId.
    /// </summary>
    [ObservableProperty] private ApproverInfo? _approver;

    public ManagerAuthDialogVm(IReadOnlyList<string> permissions, string? context, string? reason)
    {
        _approvals = Ui.Services.GetRequiredService<IManagerApprovalService>();
        _nfc = Ui.Services.GetRequiredService<INfcReaderService>();
        _permissions = permissions;
        _context = context;
        Reason = reason ?? "";
        Title = L.T("Auth.Required");
        // Each permission key is looked up as "Perm." plus the key, and the results are joined
        // into one line naming the actions that need approval.
        ActionText = string.Join("، ", permissions.Select(p => L.T("Perm." + p)));

        foreach (var m in _approvals.AllowedMethods()) Methods.Add(m);
        // Defaults to the first allowed method; with no allowed methods it falls back to the
        // enum's default value.
        Method = Methods.FirstOrDefault();

        // Scans can arrive whichever method is shown, so OnCard checks the method itself. The
        // handler is removed again on successful approval and in Abort.
        _nfc.CardScanned += OnCard;
        // Not awaited, so the dialog opens before the approvers arrive.
        _ = LoadApproversAsync();
    }

    public string ActionText { get; }
    public bool IsSimulation => _nfc.Mode == Domain.Settings.NfcReaderMode.Simulation;
    public bool IsKeyboardReader => _nfc.Mode == Domain.Settings.NfcReaderMode.KeyboardWedge;
    public override double DialogWidth => 520;
    public bool AllowPassword => Methods.Contains(AuthMethod.Password);
    public bool AllowPin => Methods.Contains(AuthMethod.Pin);
    public bool AllowNfc => Methods.Contains(AuthMethod.Nfc);

    public bool ShowPassword => Method == AuthMethod.Password;
    public bool ShowPin => Method == AuthMethod.Pin;
    public bool ShowCard => Method == AuthMethod.Nfc;

    private async Task LoadApproversAsync()
    {
        try
        {
            // Only approvers with a PIN are listed, because the list is used only by the PIN
            // method. Any exception is caught and ignored, which keeps whatever was added before
            // it.
            foreach (var a in (await _approvals.GetApproversAsync(_permissions)).Where(a => a.HasPin))
                Approvers.Add(a);
            Approver = Approvers.FirstOrDefault();
        }
        catch { }
    }

    private void OnCard(object? sender, NfcCardScannedEventArgs e) =>
        UiThread.Post(() =>
        {
            if (Method != AuthMethod.Nfc) return;
            _ = ApproveAsync(new ApprovalRequest
            {
                Permissions = _permissions, Method = AuthMethod.Nfc, CardUid = e.Uid,
                Reason = Reason, Context = _context
            });
        });

    /// <summary>
    /// Clears the error and the secret so a PIN typed for one method is not carried into another.
    /// It also raises the computed Show flags, which have no change events of their own.
    /// </summary>
    partial void OnMethodChanged(AuthMethod value)
    {
        Error = null;
        Secret = "";
        OnPropertyChanged(nameof(ShowPassword));
        OnPropertyChanged(nameof(ShowPin));
        OnPropertyChanged(nameof(ShowCard));
    }

    [RelayCommand]
    private void SetMethod(AuthMethod method) => Method = method;

    [RelayCommand]
    private void PinKey(string key)
    {
        // "C" clears and "<" removes the last character, so "123" becomes "12". Any other key is
        // appended only while fewer than 8 characters are held, so a ninth digit is ignored.
        if (key == "C") Secret = "";
        else if (key == "<") Secret = Secret.Length > 0 ? Secret[..^1] : "";
        else if (Secret.Length < 8) Secret += key;
    }

    [RelayCommand]
    private Task Approve()
    {
        // For Nfc nothing is approved here. Typed card text goes to the reader, and approval
        // starts only if a CardScanned event then reaches OnCard.
        return Method switch
        {
            AuthMethod.Password => ApproveAsync(new ApprovalRequest
            {
                Permissions = _permissions, Method = AuthMethod.Password,
                Username = Username, Secret = Secret, Reason = Reason, Context = _context
            }),
            AuthMethod.Pin => ApproveAsync(new ApprovalRequest
            {
                Permissions = _permissions, Method = AuthMethod.Pin,
                UserId = Approver?.Id, Secret = Secret, Reason = Reason, Context = _context
            }),
            _ => SubmitCardAsync()
        };
    }

    private Task SubmitCardAsync()
    {
        if (!string.IsNullOrWhiteSpace(CardInput)) _nfc.SubmitKeyboardInput(CardInput);
        // Cleared even when blank, leaving the box empty for the next read.
        CardInput = "";
        return Task.CompletedTask;
    }

    [RelayCommand]
    private async Task SimulateCard()
    {
        // A blank or cancelled prompt simulates no tap.
        var uid = await Ui.ShowAsync<string>(new PromptDialogVm(L.T("Nfc.SimulationTitle"), L.T("Nfc.SimulateUid"), required: true));
        if (!string.IsNullOrWhiteSpace(uid)) _nfc.SimulateTap(uid);
    }

    private async Task ApproveAsync(ApprovalRequest request)
    {
        // Ignores a second request while one is pending, for example a card tap during a password
        // check.
        if (IsBusy) return;
        Error = null;
        // The reason is checked before the service is called, so a request without one never
        // reaches it.
        if (string.IsNullOrWhiteSpace(Reason)) { Error = L.T("Auth.ReasonRequired"); return; }
        try
        {
            IsBusy = true;
            var token = await _approvals.ApproveAsync(request);
            // Unsubscribing before Close stops later taps from starting another approval for a
            // dialog that has ended.
            _nfc.CardScanned -= OnCard;
            Close(token);
        }
        catch (Exception ex)
        {
            Error = Ui.ErrorText(ex);
            // After a failure only the secret is cleared; username, approver and reason stay for
            // the next try.
            Secret = "";
        }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private void Abort()
    {
        _nfc.CardScanned -= OnCard;
        // Closes with null in place of a token.
        Close(null);
    }
}

// ── تغيير كلمة المرور ──────────────────────────────────────────────────────
public sealed partial class ChangePasswordDialogVm : DialogVm
{
    private readonly bool _forced;

    [ObservableProperty] private string _current = "";
    [ObservableProperty] private string _new = "";
    [ObservableProperty] private string _confirm = "";

    public ChangePasswordDialogVm(bool forced)
    {
        _forced = forced;
        Title = L.T(forced ? "Password.MustChange" : "Password.Change");
    }

    /// <summary>
    /// A forced change turns off CanCancel, so the user cannot dismiss it the way an optional
    /// change can be dismissed.
    /// </summary>
    public override bool CanCancel => !_forced;
    public bool IsForced => _forced;

    [RelayCommand]
    private async Task Save()
    {
        Error = null;
        // Only the match of New and Confirm is checked locally. Everything else is left to
        // ChangePasswordAsync, whose exceptions become the Error text.
        if (New != Confirm) { Error = L.T("Err.Password.Mismatch"); return; }
        try
        {
            await Ui.Services.GetRequiredService<IAuthenticationService>()
                .ChangePasswordAsync(Current, New);
            Ui.Toast(L.T("Password.Changed"), ToastKind.Success);
            Close(true);
        }
        catch (Exception ex) { Error = Ui.ErrorText(ex); }
    }
}

// ── تغيير الرمز السري ──────────────────────────────────────────────────────
public sealed partial class ChangePinDialogVm : DialogVm
{
    [ObservableProperty] private string _password = "";
    [ObservableProperty] private string _pin = "";

    public ChangePinDialogVm() => Title = L.T("Pin.Change");

    public override double DialogWidth => 420;

    [RelayCommand]
    private async Task Save()
    {
        Error = null;
        try
        {
            // No local check is made, so an empty PIN or password goes to the service as typed,
            // and any rejection shows as Error.
            await Ui.Services.GetRequiredService<IAuthenticationService>().ChangeOwnPinAsync(Password, Pin);
            Ui.Toast(L.T("Pin.Changed"), ToastKind.Success);
            Close(true);
        }
        catch (Exception ex) { Error = Ui.ErrorText(ex); }
    }
}

// ── عرض صورة ───────────────────────────────────────────────────────────────
public sealed class ImagePreviewDialogVm : DialogVm
{
    public ImagePreviewDialogVm(string title, string file, string? note = null)
    {
        // Holds only display data: the title, the file to show and an optional note.
        Title = title;
        File = file;
        Note = note;
    }

    public string File { get; }
    public string? Note { get; }
    public override double DialogWidth => 520;
}

// ── خيارات صنف: تعديل عنصر واحد داخل المجموعة ──────────────────────────────
/// <summary>
/// الكمية = 0 يعني غير مختار. وجود <see cref="ModifierGroup.AllowQuantity"/> مع
/// <see cref="ModifierOption.MaxQuantity"/> أكبر من واحد يتيح تحديد أكثر من واحدة.
/// </summary>
public sealed partial class OptionVm : ObservableObject
{
    public OptionVm(ModifierGroup group, ModifierOption option, decimal quantity)
    {
        Group = group;
        Option = option;
        // Writes the field directly, so construction raises no change notifications.
        _quantity = quantity;
    }

    public ModifierGroup Group { get; }
    public ModifierOption Option { get; }

    public string Name => Loc.Instance.Name(Option.NameEn, Option.NameAr);

    /// <summary>فرق السعر المعروض، فارغ إن لم يكن موجبًا.</summary>
    public string Price => Option.Price > 0m ? "+" + Fmt.Money(Option.Price) : "";

    /// <summary>تحديد أكثر من عنصر مسموح به.</summary>
    public bool AllowQuantity => Group.AllowQuantity && Option.MaxQuantity > 1;

    /// <summary>
    /// Any positive quantity counts as selected, whether it is 1 or 2.5; only 0 or below counts as
    /// unselected.
    /// </summary>
    public bool IsSelected => Quantity > 0m;

    /// <summary>
    /// NotifyPropertyChangedFor makes every Quantity change also refresh the computed IsSelected.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsSelected))]
    private decimal _quantity;
}
