/*
 * Hosts the view models for several back-office screens. The card-scan dialog subscribes to the
 * NFC reader's CardScanned event and closes with the scanned UID, or with null if the user aborts.
 * The audit page builds its table columns and filter options, then reloads through the filter's
 * callback whenever the action or Apply changes the query. CloudFolderVm looks for synced drive
 * folders on disk. BackupRowVm formats a BackupInfo for display.
 */
using System.IO;
using System.Windows;
using GalreVik.App.Infrastructure;
using GalreVik.App.Views;
using GalreVik.Application.Audit;
using GalreVik.Application.Common;
using GalreVik.Domain.Audit;
using GalreVik.Domain.Inventory;
using Microsoft.Extensions.DependencyInjection;

namespace GalreVik.App.ViewModels.Pages {

public sealed partial class ScanCardDialogVm : DialogVm {
    /// <summary>
    /// Taken from the application's service provider when the dialog is built. The constructor
    /// subscribes to its event, so both Finish and Abort unsubscribe; otherwise the reader would
    /// keep referencing this dialog.
    /// </summary>
    private readonly GalreVik.Application.Hardware.INfcReaderService _reader =
        Ui.Services.GetRequiredService<GalreVik.Application.Hardware.INfcReaderService>();

    public ScanCardDialogVm(string title) {
        Title = title;
        _reader.CardScanned += OnCard;
    }

    /// <summary>
    /// Mode is read each time these properties are read, not cached. Submit uses them to choose the
    /// reader call.
    /// </summary>
    public bool IsDisabled => _reader.Mode == GalreVik.Domain.Settings.NfcReaderMode.Disabled;
    public bool IsSimulation => _reader.Mode == GalreVik.Domain.Settings.NfcReaderMode.Simulation;
    public bool IsKeyboard => _reader.Mode == GalreVik.Domain.Settings.NfcReaderMode.KeyboardWedge;
    public override double DialogWidth => 460;

    /// <summary>
    /// Posting moves Finish and Close onto the UI thread, whatever thread raised CardScanned.
    /// </summary>
    private void OnCard(object? sender, GalreVik.Application.Hardware.NfcCardScannedEventArgs e) =>
        UiThread.Post(() => Finish(e.Uid));

    /// <summary>
    /// Unsubscribing before Close keeps any later tap from reaching this dialog. The UID becomes
    /// the dialog result.
    /// </summary>
    private void Finish(string uid) {
        _reader.CardScanned -= OnCard;
        Close(uid);
    }

    [CommunityToolkit.Mvvm.Input.RelayCommand]
    private void Submit() {
        // Blank input is ignored, and other input is trimmed, so " 04A1 " is sent as "04A1".
        // Submit never closes the dialog itself; only Finish or Abort do.
        if (string.IsNullOrWhiteSpace(Input)) return;
        if (IsSimulation) _reader.SimulateTap(Input.Trim());
        else if (IsKeyboard) _reader.SubmitKeyboardInput(Input.Trim());
        // Input is cleared even when the mode is neither simulation nor keyboard, in which case
        // nothing was sent.
        Input = "";
    }

    [CommunityToolkit.Mvvm.Input.RelayCommand]
    private void Abort() {
        // A null result tells the caller the scan was cancelled, which is distinct from receiving
        // a UID.
        _reader.CardScanned -= OnCard;
        Close(null);
    }

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private string _input = "";
}

/// <summary>Audit log viewer filters.</summary>
public sealed partial class AuditFilterVm : CommunityToolkit.Mvvm.ComponentModel.ObservableObject {
    /// <summary>
    /// A reload callback supplied by the owning page; the filter holds no results itself.
    /// </summary>
    private readonly Func<Task> _apply;
    public System.Collections.ObjectModel.ObservableCollection<Option> Actions { get; } = [];

    public AuditFilterVm(Func<Task> apply) => _apply = apply;

    /// <summary>
    /// The range defaults to the last seven days up to today, both starting at midnight.
    /// </summary>
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private DateTime _from = DateTime.Today.AddDays(-7);

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private DateTime _to = DateTime.Today;

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private Option? _action;

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private string _text = "";

    /// <summary>
    /// A new action reloads at once, and the returned task is discarded. Date and text changes wait
    /// for the Apply command.
    /// </summary>
    partial void OnActionChanged(Option? value) => _ = _apply();

    [CommunityToolkit.Mvvm.Input.RelayCommand]
    private Task Apply() => _apply();
}

public sealed class AuditVm : ListPageVm<AuditLog> {
    private readonly Application.Audit.IAuditService _audit;
    public AuditFilterVm Filter { get; }
    public override object? FilterContent => Filter;
    public override bool ShowSearch => false;

    public AuditVm(Application.Audit.IAuditService audit) {
        _audit = audit;
        // The filter reloads the page through this lambda, which keeps AuditFilterVm unaware of
        // AuditVm.
        Filter = new AuditFilterVm(() => LoadAsync());
        Filter.Actions.Add(new Option(null, L.T("Common.All")));
        // Options come from AuditActions' public fields, each cast to string, sorted with the
        // default comparer and labelled by the key "Audit." + value. The "All" entry has a null
        // value and is selected first, so the initial query applies no action filter.
        foreach (var action in typeof(AuditActions).GetFields().Select(f => (string)f.GetValue(null)!).Order())
            Filter.Actions.Add(new Option(action, L.T("Audit." + action)));
        Filter.Action = Filter.Actions[0];

        Columns.Add(Col("Audit.Seq", a => a.Sequence.ToString(), width: 70, align: CellAlign.End));
        Columns.Add(Col("Col.DateTime", a => a.Timestamp.ToString("yyyy-MM-dd HH:mm:ss"), width: 175));
        Columns.Add(Col("Col.User", a => a.UserName, width: 110));
        // "Failed" or "Locked" anywhere in the action name is checked first and gives "Bad". The
        // listed sensitive actions give "Warn", and everything else gives "Muted".
        Columns.Add(Col("Audit.Action", a => L.T("Audit." + a.Action), width: 170,
            badge: a => a.Action.Contains("Failed") || a.Action.Contains("Locked") ? "Bad"
                     : a.Action is AuditActions.ManagerAuthorization or AuditActions.Refund or AuditActions.Return
                        or AuditActions.ManualDrawerOpen or AuditActions.LargeDiscount or AuditActions.ItemVoided
                        or AuditActions.OrderVoided
                            ? "Warn" : "Muted"));
        Columns.Add(Col("Col.Reference", a => a.EntityRef, width: 140));
        Columns.Add(Col("Col.Description", a => a.Description, star: true));
        // Empty when nobody authorized the action, otherwise "name (method)".
        Columns.Add(Col("Col.AuthorizedBy", a => a.AuthorizedByName is null ? "" : $"{a.AuthorizedByName} ({a.AuthMethod})", width: 160));
        Columns.Add(Col("Col.Reason", a => a.Reason, width: 140));
        Columns.Add(Col("Col.Terminal", a => a.TerminalName, width: 110));

        // The Details action and EditAsync show the same text from Details.
        SelectionAction("Audit.Details", "\uE8A5", async a => await Ui.InfoAsync(L.T("Audit." + a.Action), Details(a)));
        Action("Audit.Verify", "\uE73E", VerifyAsync);
    }

    public override string TitleKey => "Nav.Audit";

    /// <summary>
    /// The upper bound becomes midnight after the To day, so records from all of that day fall
    /// before it. For example, To = day D gives D+1 at 00:00. Action stays null for "All".
    /// </summary>
    protected override async Task<IEnumerable<AuditLog>> FetchAsync() =>
        await _audit.QueryAsync(new AuditQuery {
            From = Filter.From.Date,
            To = Filter.To.Date.AddDays(1),
            Action = Filter.Action?.Value as string,
            Text = Filter.Text
        });

    protected override Task EditAsync(AuditLog item) =>
        Ui.InfoAsync(L.T("Audit." + item.Action), Details(item));

    /// <summary>
    /// The first two lines are always present; every later line is added only when its field is not
    /// null. Lines are joined with "\n".
    /// </summary>
    private string Details(AuditLog a) {
        var lines = new List<string> {
            $"#{a.Sequence} · {a.Timestamp:yyyy-MM-dd HH:mm:ss} · {a.TerminalName}",
            $"{L.T("Col.User")}: {a.UserName}"
        };
        if (a.AuthorizedByName is not null) lines.Add($"{L.T("Col.AuthorizedBy")}: {a.AuthorizedByName} ({a.AuthMethod})");
        if (a.EntityRef is not null) lines.Add($"{L.T("Col.Reference")}: {a.EntityType} {a.EntityRef}");
        if (a.Description is not null) lines.Add($"{L.T("Col.Description")}: {a.Description}");
        if (a.Reason is not null) lines.Add($"{L.T("Col.Reason")}: {a.Reason}");
        if (a.BeforeValue is not null) lines.Add($"{L.T("Audit.Before")}: {Truncate(a.BeforeValue)}");
        if (a.AfterValue is not null) lines.Add($"{L.T("Audit.After")}: {Truncate(a.AfterValue)}");
        return string.Join("\n", lines);
    }

    /// <summary>
    /// Long before/after values are cut to 900 characters, so a 1000-character value shows its
    /// first 900 followed by "…".
    /// </summary>
    private static string Truncate(string s) => s.Length <= 900 ? s : s[..900] + "…";

    /// <summary>
    /// Shows the record count when the chain is valid, otherwise the first broken sequence.
    /// Failures are shown as errors instead of propagating.
    /// </summary>
    private async Task VerifyAsync() {
        try {
            var v = await _audit.VerifyAsync();
            await Ui.InfoAsync(L.T("Audit.Verify"),
                v.IsValid ? L.F("Audit.Valid", v.Records) : L.F("Audit.Invalid", v.FirstBrokenSequence));
        } catch (Exception ex) { await Ui.ShowErrorAsync(ex); }
    }
}

/// <summary>One synchronised drive detected on the machine.</summary>
public sealed record CloudFolderVm(string Name, string Path) {
    /// <summary>Finds the OneDrive / Google Drive / Dropbox folders present on this machine.</summary>
    public static List<CloudFolderVm> Detect() {
        // Add skips blank or missing paths and paths already found, compared case-insensitively.
        // The first name recorded for a path wins.
        var found = new List<CloudFolderVm>();
        void Add(string name, string? path) {
            if (!string.IsNullOrWhiteSpace(path) && Directory.Exists(path)
                && found.All(f => !string.Equals(f.Path, path, StringComparison.OrdinalIgnoreCase)))
                found.Add(new CloudFolderVm(name, path));
        }

        // All three variables are tried in turn; any that point to the same folder produce one
        // entry.
        foreach (var env in new[] { "OneDriveCommercial", "OneDriveConsumer", "OneDrive" })
            Add("OneDrive", Environment.GetEnvironmentVariable(env));

        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        Add("Google Drive", System.IO.Path.Combine(home, "Google Drive", "My Drive"));
        Add("Google Drive", System.IO.Path.Combine(home, "My Drive"));
        // Only ready drives are checked, and each drive root is probed for both folder names.
        foreach (var drive in DriveInfo.GetDrives().Where(d => d.IsReady)) {
            Add("Google Drive", System.IO.Path.Combine(drive.RootDirectory.FullName, "My Drive"));
            Add("Google Drive", System.IO.Path.Combine(drive.RootDirectory.FullName, "الملفات الخاصة بي")); // Arabic locale
        }

        Add("Dropbox", System.IO.Path.Combine(home, "Dropbox"));
        return found;
    }

    /// <summary>True when a path is inside one of the detected synchronised drives.</summary>
    public static bool IsInside(string folder, IEnumerable<CloudFolderVm> clouds) =>
        !string.IsNullOrWhiteSpace(folder)
        && clouds.Any(c => System.IO.Path.GetFullPath(folder).StartsWith(System.IO.Path.GetFullPath(c.Path), StringComparison.OrdinalIgnoreCase));
}

/// <summary>One saved backup row.</summary>
public sealed record BackupRowVm(GalreVik.Application.Common.BackupInfo Info) {
    /// <summary>
    /// Size uses 1024 bytes per KB with at most one decimal, so 1536 bytes gives "1.5 KB" and 1024
    /// gives "1 KB".
    /// </summary>
    public string Name => System.IO.Path.GetFileName(Info.FilePath);
    public string Date => Fmt.DateTime(Info.CreatedAt);
    public string Size => $"{Info.SizeBytes / 1024.0:0.#} KB";
    public string Type => Loc.Instance.T(Info.Automatic ? "Backup.Automatic" : "Backup.Manual");
}
}
