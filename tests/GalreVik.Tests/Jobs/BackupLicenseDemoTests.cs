/*
 * Jobs through the services the program registers (TestHost; DemoHost for the
 * demo-only first start): back up now, automatic and encrypted backups and the backup folder,
 * restore, the trial, key activation refused in this build and the demo data,
 * called as BackupVm, LicensePanelVm, ShellVm and DemoPanelVm call them.
 */
using GalreVik.App.Infrastructure;
using GalreVik.Application.Abstractions;
using GalreVik.Application.Common;
using GalreVik.Application.Orders;
using GalreVik.Application.Payments;
using GalreVik.Application.Reports;
using GalreVik.Application.Security;
using GalreVik.Application.Tables;
using GalreVik.Domain.Common;
using GalreVik.Domain.Customers;
using GalreVik.Domain.Menu;
using GalreVik.Domain.Settings;
using GalreVik.Domain.Tables;
using GalreVik.Infrastructure;
using GalreVik.Infrastructure.Licensing;

namespace GalreVik.Tests.Jobs;

/// <summary>
/// Each test starts its own host on a fresh root. Tests that depend on the trial return early on
/// Windows, where TestHost keeps the open gate.
/// </summary>
public sealed class BackupLicenseDemoTests
{
    /// <summary>
    /// The password is longer than the 8-character minimum checked below.
    /// </summary>
    const string BackupPassword = "Backup-pass1";

    [Fact]
    public async Task Back_up_now_automatic_when_due_and_pruned_encrypted_and_into_the_folder_set()
    {
        await using var host = await TestHost.StartAsync();
        var (backup, settings) = (host.Get<IBackupService>(), host.Get<ISettingsService>());

        // Back up now: a zip in the program's backups folder with the data's records, listed and audited.
        var manual = await backup.CreateAsync();
        // With default settings the backup is an unencrypted .zip placed directly in the program's
        // backups folder.
        Assert.Equal((host.Paths.BackupsDirectory, ".zip"), (Path.GetDirectoryName(manual.FilePath), Path.GetExtension(manual.FilePath)));
        Assert.True(manual.Records > 0);
        // ListAsync lists only this one backup, and exactly one BackupCreated audit entry exists.
        Assert.Equal([manual.FilePath], (await backup.ListAsync()).Select(b => b.FilePath));
        Assert.Single(await host.Audit("BackupCreated"));

        // Automatic: due at once, then not before its interval; three runs keep the newest two.
        var s = settings.Copy<BackupSettings>();
        s.KeepCount = 2;
        await settings.SaveCheckedAsync(s);
        // Autos counts only automatic backups, so the manual one neither counts toward the two
        // kept nor gets pruned.
        async Task<int> Autos() => (await backup.ListAsync()).Count(b => b.Automatic);
        for (var run = 0; run < 3; run++)
        {
            await backup.RunAutoBackupIfDueAsync();
            // The second call in a run finds the interval not yet passed and adds nothing, so the
            // count goes 1, 2, 2 over the three runs.
            await backup.RunAutoBackupIfDueAsync();
            Assert.Equal(Math.Min(run + 1, 2), await Autos());
            s = settings.Copy<BackupSettings>();
            // Moving LastAutoBackupAt back one interval makes the next run due at once. For
            // example, with IntervalHours 24 a stamp at 10:00 becomes 10:00 the day before.
            s.LastAutoBackupAt = s.LastAutoBackupAt!.Value.AddHours(-s.IntervalHours);
            await settings.SaveAsync(s);
        }
        // Pruning of the automatic backups left the manual backup in place.
        Assert.Contains(await backup.ListAsync(), b => b.FilePath == manual.FilePath);

        // Encrypted with a password of at least 8 characters: an .agvb that opens with it only.
        await host.Refused("Err.Backup.PasswordShort", () => backup.SetEncryptionAsync("short"));
        await backup.SetEncryptionAsync(BackupPassword);
        var sealedFile = (await backup.CreateAsync()).FilePath;
        Assert.Equal((true, ".agvb"), (backup.EncryptionEnabled, Path.GetExtension(sealedFile)));
        // An encrypted backup starts with the five bytes AGVB1 and has the .agvb extension.
        Assert.Equal("AGVB1"u8.ToArray(), File.ReadAllBytes(sealedFile)[..5]);
        // Called without a password, InspectAsync opens the file because encryption is still set
        // with this password. The restore test shows that one is asked for once encryption is off.
        Assert.True((await backup.InspectAsync(sealedFile)).Records > 0);
        await host.Refused("Err.Backup.WrongPassword", () => backup.InspectAsync(sealedFile, "Wrong-pass1"));

        // The folder setting takes the next backup elsewhere.
        s = settings.Copy<BackupSettings>();
        s.Folder = Path.Combine(host.Dir, "elsewhere");
        await settings.SaveCheckedAsync(s);
        // The folder setting is what BackupFolder returns, and the next backup is written there.
        Assert.Equal(s.Folder, backup.BackupFolder());
        Assert.Equal(s.Folder, Path.GetDirectoryName((await backup.CreateAsync()).FilePath));
    }

    [Fact]
    public async Task Restore_takes_a_safety_backup_and_puts_back_the_backed_up_data_and_settings()
    {
        await using var host = await TestHost.StartAsync();
        var (backup, settings, tables) = (host.Get<IBackupService>(), host.Get<ISettingsService>(), host.Get<ITableService>());
        // Garden is added before the backup, so the restore must bring it back.
        await tables.SaveAreaAsync(new TableArea { NameEn = "Garden", NameAr = "الحديقة", DisplayOrder = 2 });
        await backup.SetEncryptionAsync(BackupPassword);
        var file = (await backup.CreateAsync()).FilePath;

        // Changed after the backup: another area, the restaurant's name, encryption off.
        await tables.SaveAreaAsync(new TableArea { NameEn = "Patio", NameAr = "فناء", DisplayOrder = 3 });
        var profile = settings.Copy<RestaurantProfile>();
        profile.NameEn = "Renamed";
        await settings.SaveAsync(profile);
        // Passing null turns encryption off, so the encrypted file now needs its password given.
        await backup.SetEncryptionAsync(null!);

        // Inspect: the file's password is asked for, a wrong one refused.
        await host.Refused("Err.Backup.PasswordRequired", () => backup.InspectAsync(file));
        await host.Refused("Err.Backup.WrongPassword", () => backup.InspectAsync(file, "Wrong-pass1"));
        Assert.True((await backup.InspectAsync(file, BackupPassword)).Records > 0);
        // The user's own password and the backup's are checked before anything changes.
        await host.Refused("Err.Password.CurrentWrong", () => backup.RestoreAsync(file, "Wrong-pass1", BackupPassword));
        await host.Refused("Err.Backup.WrongPassword", () => backup.RestoreAsync(file, TestHost.AdminPassword, "Wrong-pass1"));
        // The list still holds one backup, so the refused restores made no safety backup.
        Assert.Single(await backup.ListAsync());

        await backup.RestoreAsync(file, TestHost.AdminPassword, BackupPassword);
        // The restore added a safety backup next to the original.
        Assert.Equal(2, (await backup.ListAsync()).Count);
        // The data folder that was replaced is kept as Data.before-restore-*.
        Assert.Single(Directory.GetDirectories(host.Paths.Root, "Data.before-restore-*"));
        async Task Restored(TestHost h)
        {
            // Only Garden and the seeded Main Hall remain; Patio, added after the backup, is gone.
            // Order() sorts before comparing.
            Assert.Equal(["Garden", "Main Hall"], (await h.Get<ITableService>().GetAreasAsync()).Select(a => a.NameEn).Order());
            Assert.Equal(TestHost.RestaurantName, h.Get<ISettingsService>().Current<RestaurantProfile>().NameEn);
            // The restored settings turn encryption back on and bring back the setup name.
            Assert.True(h.Get<IBackupService>().EncryptionEnabled);
            Assert.Single(await h.Audit("DatabaseRestore"));
        }
        await Restored(host);
        // A restart on the same folder shows the same restored state, so the restore was written
        // to disk.
        await using var restarted = await host.RestartAsync();
        await Restored(restarted);
    }

    [Fact]
    public async Task A_fresh_install_sells_within_its_14_day_trial()
    {
        if (OperatingSystem.IsWindows()) return;   // TestHost keeps the open gate there
        // The hard limit is the trial's maximum days after build, and a build date of now leaves
        // all of it.
        await using var host = await TestHost.StartAsync(hardLimitDays: TrialLicense.MaxDaysAfterBuild);
        // A fresh install is a Trial with no key and the full TrialDays left.
        Assert.Equal(new LicenseState(LicenseStatus.Trial, null, TrialLicense.TrialDays), host.Get<LicenseService>().State);

        await host.OpenShiftAsync(0);
        var order = await host.OrderAsync(1.500m, null);
        // One cash line for the full total leaves a balance of 0.
        var paid = await host.PayAsync(order, new PaymentLine("cash", order.Total, order.Total));
        Assert.Equal(0, paid.Order.Balance);
    }

    [Fact]
    public async Task A_trial_past_its_first_use_end_stops_selling_while_data_and_reports_stay_open()
    {
        if (OperatingSystem.IsWindows()) return;
        await using var first = await TestHost.StartAsync();
        await first.OpenShiftAsync(0);
        var order = await first.OrderAsync(1.500m, null);
        // The terminal id, the trial's first-use evidence, says the program was first used 15 days ago.
        File.SetCreationTimeUtc(Path.Combine(first.Paths.DataDirectory, "terminal.id"), DateTime.UtcNow.AddDays(-15));

        // The restart reads the back-dated terminal id, which makes 15 days of use and ends the
        // trial.
        await using var host = await first.RestartAsync();
        Assert.True(host.Get<LicenseService>().State is { Status: LicenseStatus.TrialEnded, CanSell: false });
        var orders = host.Get<IOrderService>();
        await host.Refused("Err.License.TrialEnded", () => orders.AddItemAsync(order.Id, new AddItemRequest { MenuItemId = order.Items[0].MenuItemId }));
        // Adding an item and paying are both refused with the trial-ended code.
        await host.Refused("Err.License.TrialEnded", () => host.PayAsync(order, new PaymentLine("cash", order.Total, order.Total)));

        Assert.Equal(order.Total, (await orders.GetAsync(order.Id)).Total);
        var today = DateOnly.FromDateTime(DateTime.Now);
        // Reading the order, running a report and making a backup still work while selling is
        // refused.
        Assert.NotEmpty((await host.Get<IReportService>().RunAsync(ReportKind.DailySales, today, today, false)).Columns);
        Assert.True(File.Exists((await host.Get<IBackupService>().CreateAsync()).FilePath));
    }

    [Fact]
    public async Task A_clock_turned_back_behind_the_last_run_is_caught_and_stops_selling()
    {
        if (OperatingSystem.IsWindows()) return;
        await using var first = await TestHost.StartAsync();
        // The program last ran with the clock two days ahead (sealed by its own path into the data root's slot).
        TrialLicense.Evaluate([], DateTime.UtcNow.AddDays(2), DateTime.UtcNow, out var later);
        // Slot 0 is the one inside the data root, written with a state from two days ahead, so the
        // next start sees the clock as turned back.
        SealedSlots.For("TrialState", ".trial", first.Paths.Root)[0].Write(later!);

        await using var host = await first.RestartAsync();
        Assert.Equal(LicenseStatus.ClockBack, host.Get<LicenseService>().State.Status);
        // ClockBack also refuses opening a shift.
        await host.Refused("Err.License.ClockBack", () => host.OpenShiftAsync(0));
    }

    [Fact]
    public async Task This_build_refuses_every_pasted_key_and_keeps_the_trial()
    {
        if (OperatingSystem.IsWindows()) return;
        await using var host = await TestHost.StartAsync();
        var license = host.Get<LicenseService>();
        // A token of the two-part shape but not signed by the program's key.
        var token = Convert.ToBase64String("{\"Id\":\"L-1\"}"u8.ToArray()) + "." + Convert.ToBase64String(new byte[64]);
        foreach (var key in new[] { "garbage", token })
            Assert.Equal("Err.License.Invalid", Assert.Throws<BusinessException>(() => license.Activate(key)).Code);
        Assert.Equal(LicenseStatus.Trial, license.State.Status);
        // The state stays Trial, and no license.lic is written.
        Assert.False(File.Exists(Path.Combine(host.Paths.Root, "license.lic")));
    }

    [Fact]
    public async Task The_demo_builds_first_start_creates_the_demo_restaurant_whose_accounts_sign_in_once()
    {
        await using var demo = await DemoHost.StartAsync();
        var profile = demo.Get<ISettingsService>().Current<RestaurantProfile>();
        Assert.Equal(("Golden Grill", "المشويات الذهبية", "22220000"), (profile.NameEn, profile.NameAr, profile.Phone));
        var store = demo.Get<IDataStore>();
        // The demo data holds 11 menu items, 16 tables and 5 customers.
        Assert.Equal((11, 16, 5), (await store.CountAsync<MenuItem>(), await store.CountAsync<DiningTable>(), await store.CountAsync<Customer>()));
        // No one is signed in after the first start, since generation ends with a logout.
        Assert.Null(demo.Get<ISessionContext>().Current);

        var auth = demo.Get<IAuthenticationService>();
        var pinUsers = await auth.GetPinUsersAsync();
        foreach (var (name, pin) in new[] { ("admin", "1234"), ("manager", "1357"), ("cashier", "2468"), ("waiter", "3579"), ("kitchen", "4680") })
        {
            Assert.Equal(name, (await auth.LoginWithPinAsync(pinUsers.Single(u => u.Username == name).Id, pin)).Username);
            // Each account signs in by PIN and by password. Passwords follow Demo plus the PIN
            // plus x, so manager's is Demo1357x, except admin's Demo1234x.
            Assert.Equal(name, (await auth.LoginAsync(name, name == "admin" ? "Demo1234x" : $"Demo{pin}x")).Username);
        }

        // Settings ▸ Demo ▸ Generate again, as the administrator.
        await auth.LoginAsync("admin", "Demo1234x");
        // A second generation is refused, even for the administrator.
        Assert.Equal("Err.Demo.AlreadyGenerated", (await Assert.ThrowsAsync<BusinessException>(() => demo.Get<IDemoDataService>().GenerateAsync())).Code);
    }

    [Fact]
    public async Task Demo_data_is_refused_outside_the_demo_root()
    {
        await using var host = await TestHost.StartAsync();
        // A TestHost root is not a demo root, so demo data is unavailable and generating it is
        // refused.
        Assert.False(host.Get<IDemoDataService>().IsAvailable);
        await host.Refused("Err.Demo.OnlyInDemo", () => host.Get<IDemoDataService>().GenerateAsync());
    }
}
