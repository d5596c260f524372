/*
 * Backs up the data and images folders into a zip whose manifest.json records a SHA-256 hash for
 * every entry, and re-encrypts the zip as an .agvb file when a backup password is stored.
 * Inspection and restore both go through PlainZip, which decrypts to a temporary zip when needed,
 * and then through Validate before anything is read or changed. A restore first takes a safety
 * backup. It then extracts into a staging folder, swaps it in as the data folder, adds missing
 * images, and resets the JSON store and settings. RunAutoBackupIfDueAsync drives scheduled
 * backups, and each automatic backup prunes older automatic ones.
 */
using GalreVik.Application.Abstractions;
using GalreVik.Application.Common;
using GalreVik.Application.Audit;
using GalreVik.Application.Security;
using GalreVik.Domain.Common;
using GalreVik.Domain.Security;
using GalreVik.Domain.Settings;
using GalreVik.Infrastructure.Storage;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace GalreVik.Infrastructure.Backup;

/// <summary>
/// The primary constructor parameters are copied into fields, and the methods below use only the
/// fields.
/// </summary>
public sealed class ZipBackupService(IAppPaths paths, IDataStore store, JsonDataStore jsonStore,
    ISettingsService settings, IAuthorizationService authz, IAuthenticationService authentication,
    IAuditService audit, IClock clock, ISecretProtector protector, IAppLogger log) : IBackupService
{
    IAppPaths _paths = paths;
    IDataStore _store = store;
    JsonDataStore _jsonStore = jsonStore;
    ISettingsService _settings = settings;
    IAuthorizationService _authz = authz;
    IAuthenticationService _authentication = authentication;
    IAuditService _audit = audit;
    IClock _clock = clock;
    ISecretProtector _protector = protector;
    IAppLogger _log = log;
    const string ManifestName = "manifest.json";
    const string Product = "AG WELRAREN";
    const string LegacyProduct = "AG RESTAURANT"; // accepted when restoring

    /// <summary>
    /// A blank or whitespace Folder setting falls back to the application's backups directory. The
    /// setting is read on every call, so a change applies to the next backup.
    /// </summary>
    public string BackupFolder()
    {
        var s = _settings.Current<BackupSettings>();
        return !string.IsNullOrWhiteSpace(s.Folder) ? s.Folder : _paths.BackupsDirectory;
    }

    public async Task<BackupInfo> CreateAsync(bool automatic = false, CancellationToken ct = default)
    {
        // Only manual backups demand "backup.run". Because RestorePlainAsync calls
        // CreateAsync(false) for its safety backup, a restore also needs that permission.
        if (!automatic) _authz.Demand("backup.run");
        var folder = BackupFolder();
        Directory.CreateDirectory(folder);
        var stamp = $"AGV-backup-{_clock.Now:yyyyMMdd-HHmmss}";
        var kind = (automatic ? "-auto" : "") + (_paths.IsDemo ? "-demo" : "");
        var file = Path.Combine(folder, stamp + kind + ".zip");
        // BackupExists also checks for an .agvb twin, because an encrypted backup replaces its
        // zip. For an automatic demo backup the name ends in "-auto-demo.zip", and on a clash the
        // counter goes before that suffix, as in stamp-2-auto-demo.zip and then
        // stamp-3-auto-demo.zip.
        for (var i = 2; ZipBackupService.BackupExists(file); i++) file = Path.Combine(folder, $"{stamp}-{i}{kind}.zip"); // never overwrite a backup

        var manifest = new Manifest { Product = Product, Version = typeof(ZipBackupService).Assembly.GetName().Version?.ToString(),
            CreatedAt = _clock.Now, Automatic = automatic, Machine = Environment.MachineName, Demo = _paths.IsDemo };

        // The archive is built inside _store.TransactAsync, the same wrapper RestorePlainAsync
        // uses for its folder swap. The bool result is not used.
        await _store.TransactAsync<bool>(async _ =>
        {
            // The archive is written under a .tmp name and moved only once it is complete, so a
            // half-written file never carries a backup name. Because the move uses overwrite
            // false, it throws if that name has appeared in the meantime.
            var temp = file + ".tmp";
            await using (var stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
            using (var archive = new ZipArchive(stream, ZipArchiveMode.Create))
            {
                (string Dir, string Prefix)[] roots = [(_paths.DataDirectory, "Data"), (_paths.ImagesDirectory, "Images")];
                foreach (var (dir, prefix) in roots)
                {
                    if (!Directory.Exists(dir)) continue;
                    foreach (var path in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories))
                    {
                        var fname = Path.GetFileName(path);
                        // Files skipped here appear neither in the archive nor in the manifest, so
                        // a restored data folder contains none of them.
                        if (fname.EndsWith(".tmp") || fname.EndsWith(".bak") || fname.Contains(".damaged-") || fname == "commit.journal") continue;
                        // Entry names use forward slashes under a root prefix, for example
                        // Data/Users.json or Images/menu/a.png. Validate's "Data/Users" check
                        // depends on this form.
                        var entryName = prefix + "/" + Path.GetRelativePath(dir, path).Replace('\\', '/');
                        var data = await File.ReadAllBytesAsync(path, ct);
                        // The hash covers the exact bytes stored in the entry, in the same
                        // ToHexString form that Validate recomputes and compares.
                        manifest.Files[entryName] = Convert.ToHexString(SHA256.HashData(data));
                        if (prefix == "Data" && fname.EndsWith(".json"))
                        {
                            using var doc = JsonDocument.Parse(data);
                            // Only top-level JSON arrays in the data files count as records.
                            // Users.json with 3 elements plus Orders.json with 10 gives 13, and
                            // object roots add nothing. Invalid JSON makes Parse throw, which
                            // aborts the backup.
                            if (doc.RootElement.ValueKind == JsonValueKind.Array) manifest.Records += doc.RootElement.GetArrayLength();
                        }
                        var entry = archive.CreateEntry(entryName, CompressionLevel.Optimal);
                        await using var es = entry.Open();
                        await es.WriteAsync(data, ct);
                    }
                }
                // The manifest is written after every file so that Files and Records are complete.
                var me = archive.CreateEntry(ManifestName);
                await using var ms = me.Open();
                await JsonSerializer.SerializeAsync(ms, manifest, Json.Indented, ct);
            }
            File.Move(temp, file, overwrite: false);
            return true;
        }, ct);

        // Encryption reads the finished zip fully into memory, writes the .agvb file beside it and
        // deletes the zip. If the stored password cannot be read, StoredPassword returns null and
        // the backup stays a plain zip.
        var password = StoredPassword();
        if (password != null)
        {
            var encrypted = Path.ChangeExtension(file, BackupCrypto.Extension);
            await File.WriteAllBytesAsync(encrypted, BackupCrypto.Encrypt(await File.ReadAllBytesAsync(file, ct), password), ct);
            File.Delete(file);
            file = encrypted;
        }
        await _audit.WriteAsync(new AuditEntry("BackupCreated")
        { Description = $"{Path.GetFileName(file)} ({manifest.Records} records){(automatic ? " automatic" : "")}", UserName = automatic ? "system" : null }, ct);
        _log.Info("Backup created", new { File = Path.GetFileName(file), manifest.Records, automatic });
        if (automatic) PruneAutomatic(folder);
        // The size reported is that of the final file, which is the encrypted one when encryption
        // ran.
        return new BackupInfo(file, manifest.CreatedAt, new FileInfo(file).Length, automatic, manifest.Version, manifest.Records);
    }

    internal static bool BackupExists(string f) => File.Exists(f) || File.Exists(Path.ChangeExtension(f, BackupCrypto.Extension));

    void PruneAutomatic(string folder)
    {
        // A KeepCount below 1 counts as 1, so the newest automatic backup always survives. With
        // KeepCount 5 and 7 files named "-auto", the 2 oldest by creation time are deleted. Manual
        // backups are never pruned, and a failed delete is logged and skipped.
        var keep = Math.Max(1, _settings.Current<BackupSettings>().KeepCount);
        foreach (var old in BackupFiles(folder).Where(f => f.Name.Contains("-auto")).OrderByDescending(f => f.CreationTimeUtc).ToList().Skip(keep))
            try { old.Delete(); } catch (Exception ex) { _log.Warn("Could not delete old automatic backup", new { old.Name }, ex); }
    }

    public Task<List<BackupInfo>> ListAsync(CancellationToken ct = default)
    {
        // Holding either "backup.restore" or "backup.run" is enough to list backups.
        if (!_authz.Has("backup.restore")) _authz.Demand("backup.run");
        var folder = BackupFolder();
        if (!Directory.Exists(folder))
            return Task.FromResult(new List<BackupInfo>());
        // Listing does not open any file, so Version is null, Records is 0, and Automatic is
        // inferred from the "-auto" name.
        return Task.FromResult(BackupFiles(folder).OrderByDescending(f => f.CreationTime)
            .Select(f => new BackupInfo(f.FullName, f.CreationTime, f.Length, f.Name.Contains("-auto"), null, 0)).ToList());
    }

    /// <summary>All backups this application wrote: plain <c>.zip</c> and <c>.agvb</c>, current and legacy names.</summary>
    static IEnumerable<FileInfo> BackupFiles(string folder) =>
        new DirectoryInfo(folder).GetFiles("AG?-backup-*.zip").Concat(new DirectoryInfo(folder).GetFiles("AG?-backup-*.agvb"));

    /// <summary>
    /// An inspection runs the full Validate, hashes included, but reports the size of the file
    /// given rather than the size of the decrypted temporary copy.
    /// </summary>
    public Task<BackupInfo> InspectAsync(string filePath, string? backupPassword = null, CancellationToken ct = default)
    {
        if (!_authz.Has("backup.restore")) _authz.Demand("backup.run");
        var plain = PlainZip(filePath, backupPassword);
        try
        {
            var manifest = Validate(plain);
            return Task.FromResult(new BackupInfo(filePath, manifest.CreatedAt, new FileInfo(filePath).Length, manifest.Automatic, manifest.Version, manifest.Records));
        }
        finally
        {
            // Only a temporary copy made by PlainZip is deleted, never the caller's file.
            if (plain != filePath) File.Delete(plain);
        }
    }

    /// <summary>Whether backups are encrypted on this computer.</summary>
    public bool EncryptionEnabled => _settings.Current<BackupSettings>().EncryptionPasswordProtected != null;

    /// <summary>Turn backup encryption on (sets the password) or off (removes it).</summary>
    public async Task SetEncryptionAsync(string? newPassword, CancellationToken ct = default)
    {
        _authz.Demand("backup.run");
        // Passing null turns encryption off. Any other password must have at least 8 characters.
        // Existing backup files are left unchanged.
        if (newPassword != null && newPassword.Length < 8) throw new BusinessException("Err.Backup.PasswordShort");
        var s = _settings.Copy<BackupSettings>();
        // The password is kept only in protected form as base64, and StoredPassword reverses the
        // two steps.
        s.EncryptionPasswordProtected = newPassword == null ? null : Convert.ToBase64String(_protector.Protect(Encoding.UTF8.GetBytes(newPassword)));
        await _settings.SaveCheckedAsync(s, ct);
        await _audit.WriteAsync(new AuditEntry("SettingsChange") { Description = newPassword == null ? "backup encryption off" : "backup encryption on" }, ct);
    }

    /// <summary>
    /// This returns null both when no password is set and when decoding or Unprotect throws.
    /// CreateAsync then writes plain zips, and PlainZip needs an explicit password.
    /// </summary>
    string? StoredPassword()
    {
        var stored = _settings.Current<BackupSettings>().EncryptionPasswordProtected;
        if (string.IsNullOrEmpty(stored)) return null;
        try { return Encoding.UTF8.GetString(_protector.Unprotect(Convert.FromBase64String(stored))); }
        catch (Exception ex) { _log.Warn("Saved backup password cannot be read on this computer", null, ex); return null; }
    }

    /// <summary>Returns the plain zip to work with — the file itself when it is not encrypted.</summary>
    string PlainZip(string filePath, string? backupPassword)
    {
        if (!BackupCrypto.IsEncrypted(filePath)) return filePath;
        if (!File.Exists(filePath)) throw new BusinessException("Err.File.NotFound");
        // A password passed by the caller takes precedence over the stored one.
        var password = backupPassword ?? StoredPassword() ?? throw new BusinessException("Err.Backup.PasswordRequired");
        var plain = BackupCrypto.Decrypt(File.ReadAllBytes(filePath), password);
        // The caller owns this temporary file. InspectAsync and RestoreAsync delete it in finally
        // by comparing it with the original path.
        var temp = Path.Combine(Path.GetTempPath(), $"agv-restore-{Guid.NewGuid():N}.zip");
        File.WriteAllBytes(temp, plain);
        return temp;
    }

    /// <summary>
    /// The checks run in order: the file exists, manifest.json is present and has a known product,
    /// every listed entry exists and matches its hash, every data JSON file parses, and a
    /// Data/Users entry is present. A file that is not a valid zip surfaces as InvalidDataException
    /// and maps to Err.Backup.Invalid.
    /// </summary>
    static Manifest Validate(string filePath)
    {
        if (!File.Exists(filePath)) throw new BusinessException("Err.File.NotFound");
        try
        {
        using var archive = ZipFile.OpenRead(filePath);
        using var ms = (archive.GetEntry(ManifestName) ?? throw new BusinessException("Err.Backup.Invalid")).Open();
        var manifest = JsonSerializer.Deserialize<Manifest>(ms, Json.Options) ?? throw new BusinessException("Err.Backup.Invalid");
        if (manifest.Product != Product && manifest.Product != LegacyProduct)
            throw new BusinessException("Err.Backup.Invalid");
        foreach (var (name, hash) in manifest.Files)
        {
            using var s = (archive.GetEntry(name) ?? throw new BusinessException("Err.Backup.Corrupt")).Open();
            using var copy = new MemoryStream();
            s.CopyTo(copy);
            if (Convert.ToHexString(SHA256.HashData(copy.ToArray())) != hash)
                throw new BusinessException("Err.Backup.Corrupt");
            if (name.StartsWith("Data/") && name.EndsWith(".json"))
            {
                // The document is parsed only to check its syntax and is disposed at once.
                try { using var doc = JsonDocument.Parse(copy.ToArray()); }
                catch (JsonException) { throw new BusinessException("Err.Backup.Corrupt"); }
            }
        }
        if (!manifest.Files.Keys.Any(k => k.StartsWith("Data/Users"))) throw new BusinessException("Err.Backup.Invalid");
        return manifest;
        }
        catch (InvalidDataException) { throw new BusinessException("Err.Backup.Invalid"); }
    }

    public async Task RestoreAsync(string filePath, string password, string? backupPassword = null, CancellationToken ct = default)
    {
        _authz.Demand("backup.restore");
        // Re-authentication happens before any decryption or file work.
        if (!await _authentication.ReauthenticateAsync(password, ct)) throw new BusinessException("Err.Password.CurrentWrong");
        var original = filePath;
        filePath = PlainZip(original, backupPassword);
        try { await RestorePlainAsync(original, filePath, ct); }
        finally { if (filePath != original) File.Delete(filePath); }
    }

    async Task RestorePlainAsync(string original, string filePath, CancellationToken ct)
    {
        var manifest = Validate(filePath);
        // A demo backup cannot be restored outside demo mode, and a normal backup cannot be
        // restored in demo mode.
        if (manifest.Demo != _paths.IsDemo) throw new BusinessException("Err.Backup.ModeMismatch");

        // 1. Safety: back up the current state first.
        var safety = await CreateAsync(false, ct);
        var stamp = _clock.Now.ToString("yyyyMMdd-HHmmss");
        var staging = Path.Combine(_paths.Root, "restore-staging-" + stamp);

        await _store.TransactAsync<bool>(async _ =>
        {
            ZipFile.ExtractToDirectory(filePath, staging, overwriteFiles: true);
            var stagedData = Path.Combine(staging, "Data");
            if (!Directory.Exists(stagedData)) throw new BusinessException("Err.Backup.Invalid");

            // 2. Swap the data folder.
            var previous = Path.Combine(_paths.Root, "Data.before-restore-" + stamp);
            // The current data folder is renamed aside, not deleted. If moving the staged data in
            // fails and no data folder is left, the old folder is moved back before the exception
            // is rethrown.
            Directory.Move(_paths.DataDirectory, previous);
            try { Directory.Move(stagedData, _paths.DataDirectory); }
            catch
            {
                if (!Directory.Exists(_paths.DataDirectory)) Directory.Move(previous, _paths.DataDirectory);
                throw;
            }

            // 3. Images are restored too, but never overwrite images that already exist.
            var stagedImages = Path.Combine(staging, "Images");
            if (Directory.Exists(stagedImages))
            {
                foreach (var file in Directory.EnumerateFiles(stagedImages, "*", SearchOption.AllDirectories))
                {
                    var target = Path.Combine(_paths.ImagesDirectory, Path.GetRelativePath(stagedImages, file));
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    // An image that exists only in the backup is copied in, while a newer image
                    // with the same path is kept as it is.
                    if (!File.Exists(target)) File.Copy(file, target);
                }
            }
            await Task.CompletedTask;
            return true;
        }, ct);

        // 4. Cleanup the staging folder; keep the renamed previous data for recovery.
        try { Directory.Delete(staging, recursive: true); } catch { }

        // Both run after the swap so that later reads reflect the restored files instead of state
        // from before the restore.
        _jsonStore.Reset();
        await _settings.LoadAsync(ct);
        await _audit.WriteAsync(new AuditEntry("DatabaseRestore")
        { Description = $"restored {Path.GetFileName(original)} (created {manifest.CreatedAt:yyyy-MM-dd HH:mm}); safety backup {Path.GetFileName(safety.FilePath)}" }, ct);
        _log.Warn("Database restored from backup", new { File = Path.GetFileName(original), Safety = Path.GetFileName(safety.FilePath) });
    }

    public async Task RunAutoBackupIfDueAsync(CancellationToken ct = default)
    {
        var settings = _settings.Current<BackupSettings>();
        if (!settings.AutoEnabled) return;
        // A schedule that has never run is due at once, and intervals below 1 hour count as 1.
        // With IntervalHours 24, a backup 23 hours after the last one is not due, and one at 24
        // hours is.
        var due = settings.LastAutoBackupAt is not { } last || _clock.Now - last >= TimeSpan.FromHours(Math.Max(1, settings.IntervalHours));
        if (!due) return;
        if (await _store.CountAsync<User>(null, ct) == 0) return; // nothing to protect yet

        await CreateAsync(true, ct);
        var updated = _settings.Copy<BackupSettings>();
        // LastAutoBackupAt is set only after CreateAsync succeeds, so a failed backup is retried
        // on the next call.
        updated.LastAutoBackupAt = _clock.Now;
        await _settings.SaveAsync(updated, ct);
    }

    /// <summary>
    /// This is serialized as manifest.json. Files maps each entry name to its uppercase hex
    /// SHA-256, and an empty Product fails Validate.
    /// </summary>
    private sealed class Manifest
    {
        public string Product { get; set; } = "";
        public string? Version { get; set; }
        public DateTime CreatedAt { get; set; }
        public bool Automatic { get; set; }
        public string? Machine { get; set; }
        public bool Demo { get; set; }
        public int Records { get; set; }
        public Dictionary<string, string> Files { get; set; } = new();
    }
}
