/*
 * Backups: the folder (blank uses the program's backups folder), the automatic schedule (on by
 * default, daily, keeping the newest five automatic backups), when the last automatic backup ran,
 * and the protected backup password (null means backups are not encrypted).
 */
namespace GalreVik.Domain.Settings;

public sealed class BackupSettings : ISettingsSection
{
    public string? Folder { get; set; }
    public bool AutoEnabled { get; set; } = true;
    /// <summary>1–168.</summary>
    public int IntervalHours { get; set; } = 24;
    /// <summary>Automatic backups kept, 1–365; manual backups are never pruned.</summary>
    public int KeepCount { get; set; } = 5;
    public DateTime? LastAutoBackupAt { get; set; }
    /// <summary>Base64 of the protected UTF-8 password.</summary>
    public string? EncryptionPasswordProtected { get; set; }
}
