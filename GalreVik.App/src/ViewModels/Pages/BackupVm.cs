/*
 * Drives the backup settings page. LoadAsync builds a four-field form from a copy of the stored
 * backup settings, finds the effective backup folder, and works out whether that folder sits
 * inside a detected cloud folder. It then refills the list of existing backups. Saving, creating a
 * backup and changing encryption each call LoadAsync again on success, which keeps the derived
 * status current. Restoring goes through inspection with password retries, a warning, a typed
 * confirmation word and the user's password, and then restarts the app.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using GalreVik.App.Infrastructure;
using GalreVik.Application.Common;
using GalreVik.Application.Security;
using GalreVik.Domain.Common;
using GalreVik.Domain.Settings;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;

namespace GalreVik.App.ViewModels.Pages;

/// <summary>Respaldo automático y manual: cifrado, nube, respaldos automáticos, restaurar (con contraseña al abrir).</summary>
public sealed partial class BackupVm : PageVm
{
    private readonly IBackupService _backup;
    private readonly ISettingsService _settings;
    private readonly IAuthorizationService _authz;

    /// <summary>
    /// Holds the folder the backup service reports, not the form text. OpenFolder and RestoreFile
    /// use this value.
    /// </summary>
    [ObservableProperty] private string _folder;
    [ObservableProperty] private string _lastAuto;
    [ObservableProperty] private bool _encrypted;
    /// <summary>
    /// True only when the effective folder lies inside a detected cloud folder and encryption is
    /// off.
    /// </summary>
    [ObservableProperty] private bool _cloudWithoutEncryption;
    [ObservableProperty] private string _cloudStatus;
    /// <summary>
    /// These field handles are assigned only by LoadAsync. They stay null until the first load, and
    /// SaveSettings and UseCloudFolder depend on them.
    /// </summary>
    private BoolFieldVm _auto;
    private NumberFieldVm _interval;
    private NumberFieldVm _keep;
    private TextFieldVm _folderField;

    public BackupVm(IBackupService backup, ISettingsService settings, IAuthorizationService authz)
    {
        _backup = backup;
        _settings = settings;
        _authz = authz;
        Backups = new ObservableCollection<BackupRowVm>();
        Form = new FormVm();
        _folder = "";
        _lastAuto = "";
        CloudFolders = new ObservableCollection<CloudFolderVm>();
        _cloudStatus = "";
    }

    public override string TitleKey
    {
        get { return "Nav.Backup"; }
    }

    public ObservableCollection<BackupRowVm> Backups { get; }

    public FormVm Form { get; }

    /// <summary>
    /// Re-evaluated on every read, and no change notification is raised for it.
    /// </summary>
    public bool CanRestore
    {
        get { return _authz.Has("backup.restore"); }
    }

    // Nubes detectadas en este equipo (OneDrive/Google Drive/Dropbox…): la copia ira a su carpeta sincronizada.
    public ObservableCollection<CloudFolderVm> CloudFolders { get; }

    /// <summary>
    /// Computed from CloudFolders, so LoadAsync raises its change notification by hand after
    /// refilling.
    /// </summary>
    public bool HasCloudFolders
    {
        get { return CloudFolders.Count > 0; }
    }

    public bool CanBackup
    {
        get { return _authz.Has("backup.run"); }
    }

    public override async Task LoadAsync(object parameter = null)
    {
        // Interval hours range from 1 to 168, and the kept-backup count ranges from 1 to 365.
        int minValue = 1;
        int maxIntervalHours = 168;
        int maxKeepCount = 365;
        BackupSettings s = _settings.Copy<BackupSettings>();
        // Clearing first means each reload rebuilds the form instead of appending duplicate
        // fields.
        Form.Fields.Clear();
        _folderField = Form.Add<TextFieldVm>(new TextFieldVm { Label = ViewModelBase.L.T("Backup.Folder"), Hint = ViewModelBase.L.T("Backup.FolderHint"), Value = s.Folder ?? "", LeftToRight = true, Span = 2 });
        _auto = Form.Add<BoolFieldVm>(new BoolFieldVm { Label = ViewModelBase.L.T("Backup.AutoEnabled"), Value = s.AutoEnabled });
        _interval = Form.Add<NumberFieldVm>(new NumberFieldVm { Label = ViewModelBase.L.T("Backup.Interval"), Decimals = 0, Min = minValue, Max = maxIntervalHours, Text = s.IntervalHours.ToString() });
        _keep = Form.Add<NumberFieldVm>(new NumberFieldVm { Label = ViewModelBase.L.T("Backup.Keep"), Decimals = 0, Min = minValue, Max = maxKeepCount, Text = s.KeepCount.ToString() });
        LastAuto = s.LastAutoBackupAt is DateTime d ? ViewModelBase.L.F("Backup.LastAuto", Fmt.DateTime(d)) : ViewModelBase.L.T("Backup.NoAuto");
        Folder = _backup.BackupFolder();
        CloudFolders.Clear();
        foreach (CloudFolderVm c in CloudFolderVm.Detect())
        {
            CloudFolders.Add(c);
        }
        OnPropertyChanged(nameof(HasCloudFolders));
        Encrypted = _backup.EncryptionEnabled;
        // Compares the effective folder with each detected cloud folder. The first one that
        // contains it is named in the status text; if none does, the status says local only.
        CloudFolderVm inCloud = CloudFolders.FirstOrDefault(c => CloudFolderVm.IsInside(Folder, [c]));
        CloudStatus = inCloud == null
            ? ViewModelBase.L.T("Backup.LocalOnly")
            : ViewModelBase.L.F("Backup.InCloud", inCloud.Name);
        CloudWithoutEncryption = inCloud != null && !Encrypted;
        await RunAsync(async () =>
        {
            Backups.Clear();
            foreach (BackupInfo i in await _backup.ListAsync())
            {
                Backups.Add(new BackupRowVm(i));
            }
        });
    }

    [RelayCommand]
    private async Task Create()
    {
        BackupInfo info = null;
        // The toast runs only when RunAsync returns true, which is the only case where info has
        // been assigned by the lambda.
        if (await RunAsync(async () =>
        {
            info = await _backup.CreateAsync(false);
        }))
        {
            ViewModelBase.Ui.Toast(ViewModelBase.L.F("Backup.Created", Path.GetFileName(info.FilePath)), ToastKind.Success);
            await LoadAsync();
        }
    }

    [RelayCommand]
    private async Task SaveSettings()
    {
        // An invalid form stops the save before anything is written or created.
        if (!Form.Validate())
        {
            return;
        }
        BackupSettings s = _settings.Copy<BackupSettings>();
        s.Folder = _folderField.Trimmed;
        s.AutoEnabled = _auto.Value;
        s.IntervalHours = (int)_interval.Value;
        s.KeepCount = (int)_keep.Value;
        // Trimmed may be null, in which case no folder is created.
        if (s.Folder != null)
        {
            try
            {
                // Succeeds when the folder already exists. Any failure, such as a malformed path
                // or denied access, shows a toast and cancels the save.
                Directory.CreateDirectory(s.Folder);
            }
            catch
            {
                ViewModelBase.Ui.Toast(ViewModelBase.L.T("Backup.FolderInvalid"), ToastKind.Error);
                return;
            }
        }
        // Reloading shows the new effective folder, cloud status and warning.
        if (await RunAsync(() => _settings.SaveCheckedAsync(s), "Common.Saved"))
        {
            await LoadAsync();
        }
    }

    [RelayCommand]
    private async Task UseCloudFolder(CloudFolderVm cloud)
    {
        //  Carpeta de la nube → se apunta ahí;
        //  si además no está activo el cifrado, se ofrece activarlo.
        string cloudFolder = Path.Combine(cloud.Path, "AG WELRAREN Backups" + (ViewModelBase.Ui.Services.GetRequiredService<GalreVik.Application.Abstractions.IAppPaths>().IsDemo ? " (Demo)" : ""));
        _folderField.Value = cloudFolder;
        // Encryption is offered only when it is off. Declining still goes on to save.
        bool advice = !Encrypted;
        if (advice)
        {
            advice = await ViewModelBase.Ui.ConfirmAsync(ViewModelBase.L.T("Backup.Encrypt"), ViewModelBase.L.T("Backup.EncryptAdvice"), false);
        }
        if (advice)
        {
            await SetPassword();
            _folderField.Value = cloudFolder;
        }
        await SaveSettings();
    }

    [RelayCommand]
    private async Task SetPassword()
    {
        string first = await ViewModelBase.Ui.ShowAsync<string>(new PasswordPromptDialogVm(ViewModelBase.L.T("Backup.Encrypt"), ViewModelBase.L.T("Backup.NewPassword")));
        // A null or empty answer means the prompt was cancelled, and nothing changes.
        if (string.IsNullOrEmpty(first))
        {
            return;
        }
        string second = await ViewModelBase.Ui.ShowAsync<string>(new PasswordPromptDialogVm(ViewModelBase.L.T("Backup.Encrypt"), ViewModelBase.L.T("Backup.ConfirmPassword")));
        // Cancelling the second prompt also lands here, because a null answer never equals a
        // non-empty first password.
        if (second != first)
        {
            ViewModelBase.Ui.Toast(ViewModelBase.L.T("Backup.PasswordMismatch"), ToastKind.Error);
            return;
        }
        if (await RunAsync(() => _backup.SetEncryptionAsync(first), "Backup.EncryptionOn"))
        {
            await LoadAsync();
        }
    }

    [RelayCommand]
    private async Task DisableEncryption()
    {
        if (!await ViewModelBase.Ui.ConfirmAsync(ViewModelBase.L.T("Backup.Encrypt"), ViewModelBase.L.T("Backup.DisableEncryptionConfirm"), true))
        {
            return;
        }
        // Passing null as the password turns encryption off.
        if (await RunAsync(() => _backup.SetEncryptionAsync(null), "Backup.EncryptionOff"))
        {
            await LoadAsync();
        }
    }

    [RelayCommand]
    private void OpenFolder()
    {
        // Does nothing when the folder does not exist. Otherwise it opens the folder through the
        // shell.
        if (Directory.Exists(Folder))
        {
            Process.Start(new ProcessStartInfo(Folder) { UseShellExecute = true });
        }
    }

    [RelayCommand]
    private Task RestoreSelected(BackupRowVm row)
    {
        return RestoreAsync(row.Info.FilePath);
    }

    [RelayCommand]
    private async Task RestoreFile()
    {
        OpenFileDialog dialog = new OpenFileDialog
        {
            Filter = "AG WELRAREN backup|*.zip;*.agvb",
            InitialDirectory = Folder
        };
        if (dialog.ShowDialog().GetValueOrDefault())
        {
            await RestoreAsync(dialog.FileName);
        }
    }

    /// <summary>
    /// Runs the whole restore inside one try. Any unhandled exception is shown in the error dialog,
    /// and IsBusy is cleared on every way out, including the early returns.
    /// </summary>
    private async Task RestoreAsync(string file)
    {
        try
        {
            string backupPassword = null;
            BackupInfo i;
            // The first inspection is tried without a password. When the service reports that a
            // password is required or wrong, the user is asked for one and the inspection is
            // retried, until it succeeds or the prompt is cancelled. For an encrypted file: the
            // first attempt fails silently, the user is prompted, a wrong password shows a toast,
            // and the user is prompted again.
            while (true)
            {
                try
                {
                    i = await _backup.InspectAsync(file, backupPassword);
                    break;
                }
                catch (BusinessException ex) when (ex.Code == "Err.Backup.PasswordRequired" || ex.Code == "Err.Backup.WrongPassword")
                {
                    // The error toast is shown only after a typed password was rejected, never for
                    // the first no-password attempt.
                    if (backupPassword != null)
                    {
                        ViewModelBase.Ui.Toast(ViewModelBase.Ui.ErrorText(ex), ToastKind.Error);
                    }
                    backupPassword = await ViewModelBase.Ui.ShowAsync<string>(new PasswordPromptDialogVm(ViewModelBase.L.T("Backup.Restore"), ViewModelBase.L.T("Backup.EnterBackupPassword")));
                    if (string.IsNullOrEmpty(backupPassword))
                    {
                        return;
                    }
                }
            }
            // The warning uses the file name, creation date and record count from the inspection.
            if (!await ViewModelBase.Ui.ConfirmAsync(ViewModelBase.L.T("Backup.Restore"), ViewModelBase.L.F("Backup.RestoreWarning", Path.GetFileName(file), Fmt.DateTime(i.CreatedAt), i.Records), true))
            {
                return;
            }
            string pin = await ViewModelBase.Ui.ShowAsync<string>(new GalreVik.App.ViewModels.Dialogs.PromptDialogVm(ViewModelBase.L.T("Backup.Restore"), ViewModelBase.L.T("Backup.TypeRestore"), null, null, true, false));
            // The answer is trimmed and then compared case-sensitively. A null answer fails and
            // shows the cancelled warning.
            if (!string.Equals(pin?.Trim(), "RESTORE", StringComparison.Ordinal))
            {
                ViewModelBase.Ui.Toast(ViewModelBase.L.T("Backup.RestoreCancelled"), ToastKind.Warning);
                return;
            }
            // This password is separate from the backup password, and both are passed to the
            // restore.
            string password = await ViewModelBase.Ui.ShowAsync<string>(new PasswordPromptDialogVm(ViewModelBase.L.T("Backup.Restore"), ViewModelBase.L.T("Backup.EnterPassword")));
            if (string.IsNullOrEmpty(password))
            {
                return;
            }
            // Marks the page busy only for the restore call itself.
            IsBusy = true;
            await _backup.RestoreAsync(file, password, backupPassword);
            await ViewModelBase.Ui.InfoAsync(ViewModelBase.L.T("Backup.Restore"), ViewModelBase.L.T("Backup.Restored"));
            // Restarts only after the user closes the confirmation dialog.
            App.Restart();
        }
        catch (Exception ex)
        {
            await ViewModelBase.Ui.ShowErrorAsync(ex);
        }
        finally
        {
            IsBusy = false;
        }
    }
}
