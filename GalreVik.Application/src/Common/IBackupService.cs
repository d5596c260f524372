/*
 * Backup contract covering creation, listing, header inspection, restore, password management and
 * a daily automatic run. Encryption is a stored setting changed through SetEncryptionAsync and
 * reported by EncryptionEnabled. Inspection and restore take passwords because an encrypted file
 * can't be read without one.
 */
namespace GalreVik.Application.Common;

/// <summary>
/// Backups, restore and database copy (spec §28). A backup is a single
/// self-contained file ("AGV_Welraren_Backup_YYYYMMDD_HHMM.zip") carrying a
/// SHA-256 checksum; the database itself can additionally be copied as a
/// plain, SQLite-readable file ("copie completă a bazei de date").
/// </summary>
public interface IBackupService
{
    /// <summary>The backups folder (configurable); created if missing. Also where the audit export lands.</summary>
    string BackupFolder();

    /// <summary>
    /// Writes one new backup file and returns its info; automatic defaults to false, so a plain
    /// call counts as a manual backup.
    /// </summary>
    Task<BackupInfo> CreateAsync(bool automatic = false, CancellationToken ct = default);
    /// <summary>
    /// Returns info for existing backups in the same shape InspectAsync returns for a single file,
    /// so the list and the restore confirmation can show the same fields.
    /// </summary>
    Task<List<BackupInfo>> ListAsync(CancellationToken ct = default);

    /// <summary>Reads a backup's header without restoring — for the UI confirmation.
    /// Encrypted backups need <paramref name="backupPassword"/> to be inspected.</summary>
    Task<BackupInfo> InspectAsync(string filePath, string? backupPassword = null, CancellationToken ct = default);

    /// <summary>
    /// Whether new backups are written AES-256-GCM encrypted with a key derived from the
    /// backup password (stored separate from the DPAPI-protected license password, so an
    /// operator who knows only the latter can't restore). Restore always asks for the
    /// password; it also accepts the license password, to stay compatible with backups that
    /// the operator typed under the old guidance.
    /// </summary>
    bool EncryptionEnabled { get; }

    /// <summary>Sets, changes or clears (pass an empty string) the backup password.</summary>
    Task SetEncryptionAsync(string newPassword, CancellationToken ct = default);

    /// <param name="password">Encryption password if the backup is encrypted; the license
    ///                       password is also accepted here.</param>
    /// <param name="backupPassword">The current dedicated backup password. <b>Required when
    /// restoring an older backup</b> — the old guidance was to back up with the license
    /// password, and such a backup can only be opened with it (or produce wrong data).</param>
    Task RestoreAsync(string filePath, string password, string? backupPassword = null, CancellationToken ct = default);

    /// <summary>
    /// Spec §28.3: the first login of a day takes a save that either doesn't exist yet or
    /// is at least a day old. At most one per day; no-op otherwise.
    /// </summary>
    Task RunAutoBackupIfDueAsync(CancellationToken ct = default);
}
