/*
 * Lists staff NFC cards and shows a reader status card as the detail pane. FetchAsync refreshes
 * NfcStatusVm and then reads the cards from INfcCardService. Every action that changes a card
 * reloads the list only after it succeeds. Assign and Test both start with ScanCardDialogVm and
 * stop if no UID comes back. Disable, Enable and Remove all go through StatusAsync, so Remove
 * revokes a card rather than deleting it.
 */
using System.Linq;
using GalreVik.Application.Common;
using GalreVik.Application.Hardware;
using GalreVik.Application.Security;
using GalreVik.App.Infrastructure;
using GalreVik.Domain.Security;
using GalreVik.Domain.Settings;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;

namespace GalreVik.App.ViewModels.Pages;

/// <summary>NFC card pairing management, with a hardware status card.</summary>
public sealed class NfcVm : ListPageVm<NfcCardRow>
{
    private readonly INfcCardService _cards;
    private readonly INfcReaderService _reader;
    private readonly ISettingsService _settings;

    public NfcStatusVm Status { get; }

    public override object DetailContent => Status;

    public NfcVm(INfcCardService cards, INfcReaderService reader, ISettingsService settings)
    {
        _cards = cards;
        _reader = reader;
        _settings = settings;

        Columns.Add(Col("Nfc.Card", c => c.Card.UidHint, 120, false, CellAlign.Start, null, true));
        Columns.Add(Col("Nfc.Label", c => c.Card.Label, 150));
        Columns.Add(Col("Nfc.User", c => L.Name(c.UserName, c.UserNameAr), 0, true));
        Columns.Add(Col("Users.Roles", c => L.IsArabic ? c.RolesAr : c.RolesEn, 0, true));
        // A card that has never been used shows an empty cell.
        Columns.Add(Col("Nfc.LastUsed", c => c.Card.LastUsedAt is { } u ? Fmt.DateTime(u) : "", 140));
        Columns.Add(Col("Common.Created", c => Fmt.Date(c.Card.CreatedAt), 100));
        // Only Active cards get the Ok tone; Disabled and Removed cards are shown as muted.
        Columns.Add(Col("Col.Status", c => L.Enum(c.Card.Status), 100,
            badge: c => c.Card.Status == NfcCardStatus.Active ? "Ok" : "Muted"));

        Action("Nfc.Assign", "\uE710", AssignAsync, true);
        // Selection actions receive the selected row as `c`.
        SelectionAction("Nfc.Disable", "\uE711", c => StatusAsync(c, NfcCardStatus.Disabled), false);
        SelectionAction("Nfc.Enable", "\uE73E", c => StatusAsync(c, NfcCardStatus.Active), false);
        SelectionAction("Nfc.Remove", "\uE74D", async c =>
        {
            // The card is revoked only when the user confirms a prompt that names the card hint
            // and the user.
            if (await Ui.ConfirmAsync(L.T("Nfc.Remove"),
                    L.F("Nfc.RemoveConfirm", c.Card.UidHint, c.UserName), true))
                await StatusAsync(c, NfcCardStatus.Removed);
        }, false);
        Action("Nfc.Test", "\uE9D9", TestAsync, false);

        Status = new NfcStatusVm(reader, settings);
    }

    public override string TitleKey => "Nav.Nfc";

    protected override async Task<IEnumerable<NfcCardRow>> FetchAsync()
    {
        // The status is refreshed on every load, so the reload after a card change also re-reads
        // the reader state.
        Status.Refresh();
        return await _cards.GetCardsAsync();
    }

    private async Task StatusAsync(NfcCardRow card, NfcCardStatus status)
    {
        // RunAsync reports success as a bool, and the list is reloaded only when it returns true.
        if (await RunAsync(() => _cards.SetStatusAsync(card.Card.Id, status))) await LoadAsync();
    }

    private async Task AssignAsync()
    {
        var uid = await Ui.ShowAsync<string>(new ScanCardDialogVm(L.T("Nfc.Assign")));
        if (string.IsNullOrWhiteSpace(uid)) return;

        var users = await Ui.Services.GetRequiredService<IUserService>().GetActiveUsersAsync();
        var form = new FormVm();
        // Each option carries the user's Guid as its value and shows the display name followed by
        // the username, ordered by FullName. `user.Get<Guid>()` reads the chosen user when the
        // form is saved.
        var user = form.Add(new ChoiceFieldVm { Label = L.T("Nfc.User"), Required = true, Span = 2 })
            .With(users.OrderBy(u => u.FullName)
                .Select(u => new Option(u.Id,
                    $"{u.DisplayName(L.IsArabic)} ({u.Username})")), null);
        var label = form.Add(new TextFieldVm { Label = L.T("Nfc.Label"), Span = 2 });

        // The save delegate performs the assignment using the trimmed label. Only a true result
        // reloads the list, so a cancelled dialog leaves it unchanged.
        var ok = await Ui.ShowAsync(new FormDialogVm(L.F("Nfc.AssignCard", NfcCardHasher.Hint(uid)),
            form, () => _cards.AssignAsync(uid, user.Get<Guid>(), label.Trimmed),
            520, "Common.Save"));
        if (ok is true) await LoadAsync();
    }

    private async Task TestAsync()
    {
        var uid = await Ui.ShowAsync<string>(new ScanCardDialogVm(L.T("Nfc.Test")));
        if (string.IsNullOrWhiteSpace(uid)) return;
        // Errors from identifying the card or from the info dialog are shown through
        // Ui.ShowErrorAsync rather than propagating.
        try
        {
            var card = await _cards.IdentifyAsync(uid);
            // A null result means the UID matches no stored card, so only its hint is shown.
            await Ui.InfoAsync(L.T("Nfc.Test"), card is null
                ? L.F("Nfc.TestUnknown", NfcCardHasher.Hint(uid))
                : L.F("Nfc.TestKnown", card.Card.UidHint,
                    L.Name(card.UserName, card.UserNameAr),
                    L.IsArabic ? card.RolesAr : card.RolesEn,
                    L.Enum(card.Card.Status)));
        }
        catch (Exception ex) { await Ui.ShowErrorAsync(ex); }
    }
}

/// <summary>NFC reader summary card on the NFC page.</summary>
public sealed partial class NfcStatusVm : ObservableObject
{
    private readonly INfcReaderService _reader;
    private readonly ISettingsService _settings;

    [ObservableProperty] private string _modeText;
    [ObservableProperty] private string _statusText;
    [ObservableProperty] private string _statusKind;

    /// <summary>
    /// The texts stay empty and the kind stays Muted until Refresh runs.
    /// </summary>
    public NfcStatusVm(INfcReaderService reader, ISettingsService settings)
    {
        _reader = reader;
        _settings = settings;
        _modeText = "";
        _statusText = "";
        _statusKind = "Muted";
    }

    public void Refresh()
    {
        var loc = Loc.Instance;
        ModeText = loc.Enum(_settings.Current<NfcSettings>().Mode);

        var status = _reader.GetStatus();
        // The detail is appended after a dash only when it is not blank, giving either the state
        // text alone or "state — detail".
        StatusText = loc.Enum(status.State) + (string.IsNullOrWhiteSpace(status.Detail)
            ? "" : $" — {status.Detail}");
        // Any state other than Ready, Offline or NotConfigured maps to Bad.
        StatusKind = status.State switch
        {
            DeviceState.Ready => "Ok",
            DeviceState.Offline => "Warn",
            DeviceState.NotConfigured => "Muted",
            _ => "Bad",
        };
    }

    /// <summary>
    /// Configure sends the user to the "hardware" page.
    /// </summary>
    [RelayCommand]
    private Task Configure() => UiServices.Instance.NavigateAsync("hardware");
}
