/*
 * Brings the point-of-sale program up and down. OnStartup takes a mutex named after the data
 * folder, prepares a requested fresh demo, builds the service container, seeds and registers the
 * terminal, wires events and exception handlers, shows the shell window, and then starts the
 * timers. The timers and handlers all depend on the fields _services, _log and _lastInput, which
 * are set during startup. RestartIn launches a new process with --restarted and shuts this one
 * down. The new process waits for the mutex that OnExit releases after it disposes the container.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using GalreVik.App.Infrastructure;
using GalreVik.App.ViewModels;
using GalreVik.Application.Abstractions;
using GalreVik.Application.Common;
using GalreVik.Domain.Settings;
using GalreVik.Hardware;
using Microsoft.Extensions.DependencyInjection;
using GalreVik.Application.Hardware;

namespace GalreVik.App;

public partial class App : System.Windows.Application
{
    /// <summary>One running copy per data folder (the portable data lives beside the
    /// EXE, so every portable copy is its own program with its own database).</summary>
    private static Mutex? _singleInstance;
    /// <summary>
    /// Stays null until ConfigureServices runs. Services dereferences it without a check, so
    /// nothing may read Services earlier in startup.
    /// </summary>
    private ServiceProvider? _services;
    /// <summary>
    /// Resolved after the container is built. Every use goes through ?., so early failures and
    /// handlers that fire before startup finishes still work without a log.
    /// </summary>
    private IAppLogger? _log;
    private DispatcherTimer? _idleTimer;
    /// <summary>
    /// Updated by the PreProcessInput hook in StartTimers and compared by the idle-lock tick.
    /// </summary>
    private DateTime _lastInput = DateTime.Now;

    public static IServiceProvider Services => ((App)Current)._services!;

    /// <summary>
    /// OnStartup is async void. WPF regains control at the first await, so every failure after the
    /// mutex check has to be caught by the try block below.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        var demo = Edition.DemoOnly || e.Args.Contains("--demo");
        var paths = new GalreVik.Infrastructure.AppPaths(demo,
            Edition.Portable ? System.IO.Path.Combine(AppContext.BaseDirectory, "GalreVikData") : null);
        // The root is upper-cased before hashing, so paths that differ only by letter case share
        // one mutex. The mutex name uses the first 16 hex characters of the SHA-256 digest.
        var fingerprint = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(paths.Root.ToUpperInvariant()))).Substring(0, 16);
        // initiallyOwned is true. newInstance comes back false when another process already holds
        // this name in the Local (per-session) namespace.
        _singleInstance = new Mutex(true, $@"Local\GalreVik.{fingerprint}", out var newInstance);
        if (!newInstance && e.Args.Contains("--restarted"))
        {
            // A relaunch (backup restore / clean the demo) starts while the previous process
            // is still closing - give it a moment to free the folder.
            try { newInstance = _singleInstance.WaitOne(TimeSpan.FromSeconds(15)); } catch (AbandonedMutexException) { newInstance = true; }
        }
        // An AbandonedMutexException means the earlier process ended without releasing the mutex,
        // yet ownership still passes to this thread, so it counts as acquired. A wait that times
        // out leaves newInstance false.
        if (!newInstance)
        {
            MessageBox.Show("AG WELRAREN is already running.\nبرنامج AG WELRAREN يعمل بالفعل.", "AG WELRAREN",
                MessageBoxButton.OK, MessageBoxImage.Information);
            // This copy exits here, and OnExit then disposes the mutex it failed to own.
            Shutdown();
            return;
        }

        try
        {
            // The demo reset deletes the whole root folder, and EnsureCreated on the next line
            // rebuilds it.
            if (Edition.Portable) PrepareNewDemo(paths);   // must run before the database opens
            paths.EnsureCreated();
            _services = ConfigureServices(paths);
            _log = _services.GetRequiredService<IAppLogger>();
            // An expired trial only shows the notice here. Startup continues so the data and
            // reports can still be opened.
            if (Edition.Trial && !_services.GetRequiredService<LicenseService>().State.CanSell) ShowTrialEnded();
            _log.Info("AG WELRAREN starting", new { Version = typeof(App).Assembly.GetName().Version?.ToString(), paths.Root, demo });
            UiServices.Instance.Services = _services;
            UiServices.Instance.Log = _log;
            Controls.ImageFileConverter.ImagesDirectory = paths.ImagesDirectory;
            TouchKeyboard.Register();
            // A class handler runs for every DatePicker in the program, including ones created
            // later.
            EventManager.RegisterClassHandler(typeof(System.Windows.Controls.DatePicker),
                FrameworkElement.LoadedEvent, new RoutedEventHandler((sender, _) =>
                {
                    // Re-label the picker's own "Select a date" watermark so the prompt stays
                    // in the clerk's language.
                    if (sender is not System.Windows.Controls.DatePicker dp) return;
                    if ((dp.Template?.FindName("PART_TextBox", dp)) is not System.Windows.Controls.Primitives.DatePickerTextBox tb) return;
                    // The inner text box must apply its own template first, or PART_Watermark
                    // cannot be found yet.
                    tb.ApplyTemplate();
                    if ((tb.Template?.FindName("PART_Watermark", tb)) is System.Windows.Controls.ContentControl wm)
                        wm.Content = Loc.Instance.T("Common.SelectDate");
                }));
            DispatcherUnhandledException += OnUiException;
            AppDomain.CurrentDomain.UnhandledException += (_, args) => _log?.Error("Unhandled exception", args.ExceptionObject as Exception);
            TaskScheduler.UnobservedTaskException += (_, args) => { _log?.Error("Unobserved task exception", args.Exception); args.SetObserved(); };

            Loc.Instance.Apply("ar");            // before any seeding and the first paint
            var settings = _services.GetRequiredService<ISettingsService>();
            await settings.LoadAsync();

            // Seeding runs inside a single transaction and only when at least one user already
            // exists. A database with no users is left unseeded.
            if (await _services.GetRequiredService<IDataStore>().CountAsync<Domain.Security.User>() > 0)
                await _services.GetRequiredService<IDataStore>().TransactAsync(tx => _services.GetRequiredService<GalreVik.Application.Common.ISeedService>().SeedAsync(tx));
            // The portable edition passes an empty machine name instead of
            // Environment.MachineName.
            await _services.GetRequiredService<GalreVik.Application.Printing.IHardwareConfigService>().EnsureTerminalAsync(GalreVik.Infrastructure.TerminalIdentity.Load(paths), Edition.Portable ? "" : Environment.MachineName);
            ApplySettings(settings);
            // The change is posted to the UI thread because ApplySettings writes application
            // resources and can change the window language.
            _services.GetRequiredService<IEventBus>().Subscribe<SettingsChanged>(_ =>
                UiThread.Post(() => ApplySettings(settings)));
            // Simulated device output is shown to the clerk as a toast.
            _services.GetRequiredService<IEventBus>().Subscribe<SimulatedOutput>(o => UiThread.Post(() =>
            {
                // The subject is split on '|'. The first part is looked up under "PrintKind." and
                // the last part is appended. For example, "Receipt|42" becomes the text for
                // PrintKind.Receipt followed by "42". A subject without '|' uses the whole string
                // for both parts.
                var t = o.Kind switch
                {
                    "Drawer" => Loc.Instance.F("Sim.Drawer", o.Device),
                    "Print"  => Loc.Instance.F("Sim.Print", $"{Loc.Instance.MaybeKey("PrintKind." + o.Subject.Split('|')[0])} {o.Subject.Split('|').Last()}".Trim(), o.Device),
                    _        => Loc.Instance.F("Sim.Output", o.Description)
                };
                UiServices.Instance.Toast(t, ToastKind.Info);
            }));

            var shellVm = _services.GetRequiredService<ShellVm>();
            // Show an empty window first so the splash appears while services start.
            var window = new Views.ShellWindow { DataContext = shellVm };
            MainWindow = window;
            window.Show();
            Loc.Instance.Apply(settings.Current<AppearanceSettings>().Language);
            // Timers start only after the shell has started, so a failed start never runs backups
            // or the idle lock.
            await shellVm.StartAsync();
            StartTimers();
        }
        catch (Exception ex)
        {
            // _log may still be null if the failure came before it was resolved. The logs folder
            // path is shown anyway because paths always exists at this point.
            _log?.Error("Startup failed", ex);
            MessageBox.Show($"AG WELRAREN could not start.\nتعذر تشغيل البرنامج.\n\n{ex.Message}\n\n{paths.LogsDirectory}",
                "AG WELRAREN", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown(1);
        }
    }

    /// <summary>Apply the settings that touch shared state (currency, font size, hardware wiring).</summary>
    private void ApplySettings(ISettingsService settings)
    {
        // ApplySettings runs once at startup and again on every SettingsChanged event.
        _services.GetRequiredService<ViewModels.CustomerDisplayService>().Sync();
        Infrastructure.Fmt.Currency = settings.Current<CurrencySettings>();
        var appearance = settings.Current<AppearanceSettings>();
        // The scale is clamped so the base size stays between 11.9 and 19.6. For example, a
        // FontScale of 2 gives 14 × 1.4 = 19.6.
        Resources["BaseFontSize"] = 14.0 * Math.Clamp(appearance.FontScale, 0.85, 1.4);
        if (Loc.Instance.Language != appearance.Language && MainWindow is not null)
            Loc.Instance.Apply(appearance.Language);
        _services.GetRequiredService<INfcReaderService>().Configure(settings.Current<NfcSettings>());
        _services.GetRequiredService<IBarcodeScannerService>().Configure(settings.Current<BarcodeSettings>());
    }


    /// <summary>A portable copy may carry a marker asking for a fresh demo the next time it
    /// starts: the names in the marker are kept and the old data folder is removed.</summary>
    private static void PrepareNewDemo(GalreVik.Infrastructure.AppPaths paths)
    {
        var marker = Edition.NewDemoMarker(paths.Root);
        if (!File.Exists(marker)) return;
        try
        {
            // Str returns the trimmed value, or null when the key is missing, not a string, or
            // blank. A marker that fails to parse sets NewDemoNames to null, but the folder is
            // still removed.
            using var json = JsonDocument.Parse(File.ReadAllText(marker));
            string? Str(string key) => json.RootElement.TryGetProperty(key, out var v)
                && v.ValueKind == System.Text.Json.JsonValueKind.String
                && !string.IsNullOrWhiteSpace(v.GetString()) ? v.GetString()!.Trim() : null;
            Edition.NewDemoNames = (Str("ar"), Str("en"));
        }
        catch { Edition.NewDemoNames = null; }

        // Deletion is tried up to 20 times with a 300 ms pause after IO or access errors, about
        // six seconds in all. Any other exception reaches OnStartup's catch.
        for (var i = 0; i < 20 && Directory.Exists(paths.Root); i++)
        {
            try { Directory.Delete(paths.Root, recursive: true); } catch (IOException) { Thread.Sleep(300); } catch (UnauthorizedAccessException) { Thread.Sleep(300); }
        }
        // Removing the marker stops the next start from wiping the data again.
        File.Delete(marker);
    }

    /// <summary>The two-week evaluation has run out: selling is stopped, the data stays open.</summary>
    private static void ShowTrialEnded()
    {
        // The left-to-right mark keeps the contact text in order inside the right-to-left message.
        var contact = Edition.Contact is { } c ? $"\n\nللتواصل / Contact:  \u200E{c}" : "";
        MessageBox.Show(
            $"انتهت الفترة التجريبية ({Edition.TrialDays} يوم) لبرنامج {Edition.ProductName}.\n" +
            $"البيع متوقف، وتقدر تفتح البيانات والتقارير بس.\n" +
            $"للحصول على النسخة الكاملة تواصل معنا.{contact}\n\n" +
            $"The {Edition.TrialDays}-day trial of {Edition.ProductName} has ended.\n" +
            $"Selling is stopped; you can still open the data and reports.\n" +
            $"Contact us for the full version.",
            Edition.ProductName, MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private static ServiceProvider ConfigureServices(IAppPaths paths)
    {
        var services = new ServiceCollection();
        GalreVik.Infrastructure.ServiceRegistration.AddAgRestaurantCore(services, paths);
        GalreVik.Hardware.HardwareRegistration.AddAgRestaurantHardware(services);
        // This registration is added after the core services, so resolving ISecretProtector
        // returns the portable protector.
        if (Edition.Portable)
            services.AddSingleton<ISecretProtector, GalreVik.Infrastructure.PortableDemoSecretProtector>();

        // Installed copies get a licence; the trial build also gets a hard day limit. The
        // portable copy has none.
        if (!Edition.Portable)
        {
            // A demo root sits inside the real root, so demo and real runs share one licence
            // folder.
            var realRoot = paths.IsDemo ? Path.GetDirectoryName(paths.Root)! : paths.Root;
            // Non-trial builds pass 0 as the hard limit.
            var hardLimit = Edition.Trial ? Edition.TrialHardLimitDays : 0;
            var license = new GalreVik.App.Infrastructure.LicenseService(realRoot, () =>
                GalreVik.Infrastructure.TrialLicense.CheckAndRecord(Edition.BuildUtc, hardLimit, realRoot),
                !Edition.DemoOnly);
            services.AddSingleton(license);
            // One instance is registered under both types, so the gate and the timers see the same
            // state.
            services.AddSingleton<GalreVik.Application.Abstractions.ILicenseGate>(license);
        }
        services.AddSingleton<GalreVik.Application.Printing.IUiLanguage>(Loc.Instance);
        services.AddSingleton<ShellVm>();
        services.AddSingleton<GalreVik.App.ViewModels.CustomerDisplayService>();
        // The factory lets other services reach the singleton shell lazily instead of receiving it
        // at construction.
        services.AddSingleton<Func<ShellVm>>(sp => () => sp.GetRequiredService<ShellVm>());
        services.AddTransient<SetupVm>();
        services.AddTransient<LoginVm>();
        foreach (var item in ShellVm.AllItems)
            services.AddTransient(item.PageType);
        services.AddTransient<ViewModels.Pages.KitchenVm>();

        return services.BuildServiceProvider();
    }

    private void StartTimers()
    {
        // Automatic backups are checked every quarter hour; a run never overlaps the last one.
        var backup = _services!.GetRequiredService<GalreVik.Application.Common.IBackupService>();
        // Ticks run on the UI thread, so this captured flag needs no lock. A tick that arrives
        // while a backup is still awaited sees true and skips.
        var running = false;
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(15) };
        timer.Tick += async (_, _) =>
        {
            if (running) return;
            running = true;
            try
            {
                // Quietly does nothing until its hour comes round.
                await backup.RunAutoBackupIfDueAsync();
            }
            catch (Exception ex)
            {
                // The timer keeps running after a failure, so the next quarter hour tries again.
                _log?.Error("Automatic backup failed", ex);
                UiServices.Instance.Toast(Loc.Instance.T("Backup.AutoFailed"), ToastKind.Error);
            }
            finally { running = false; }
        };
        timer.Start();

        // Auto-lock on idle: any keyboard/mouse input resets the clock; the check never
        // locks while a dialog is open.
        InputManager.Current.PreProcessInput += (_, _) => _lastInput = DateTime.Now;
        // The 30-second tick means a lock can come up to 30 seconds after the limit is reached.
        _idleTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        _idleTimer.Tick += async (_, _) =>
        {
            // The setting is read on every tick, so a change takes effect without a restart.
            var lockAfter = _services!.GetRequiredService<GalreVik.Application.Common.ISettingsService>()
                .Current<PosSettings>().AutoLockMinutes;
            var session = _services!.GetRequiredService<GalreVik.Application.Security.ISessionContext>();
            // A value of zero or less turns the lock off. Nobody logged in, or an open dialog,
            // also skips the check.
            if (lockAfter <= 0 || session.Current is null || UiServices.Instance.HasDialogs) return;
            // With a limit of 5, input 4.5 minutes ago keeps the session open, while 5.2 minutes
            // logs the user out and shows login.
            if ((DateTime.Now - _lastInput).TotalMinutes < lockAfter) return;
            await _services.GetRequiredService<GalreVik.Application.Security.IAuthenticationService>().LogoutAsync();
            _services.GetRequiredService<ShellVm>().ShowLogin();
        };
        _idleTimer.Start();

        // A trial that runs out while the program is open stops selling there and then.
        var license = _services!.GetService<GalreVik.App.Infrastructure.LicenseService>();
        // Portable copies register no LicenseService, so they get no licence timer.
        if (license is null) return;
        var licenseTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(30) };
        licenseTimer.Tick += (_, _) =>
        {
            // The state is captured before Recheck, so the notice appears only on the change from
            // selling to stopped. The timer then stops so the notice is shown once. Non-trial
            // builds keep rechecking.
            var wasOpen = license.State.CanSell;
            license.Recheck();
            if (!Edition.Trial || !wasOpen || license.State.CanSell) return;
            licenseTimer.Stop();
            ShowTrialEnded();
        };
        licenseTimer.Start();
    }

    private void OnUiException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        _log?.Error("UI exception", e.Exception);
        // Marking the exception handled keeps the program running. The catch covers only
        // synchronous throws, because the returned task is not awaited.
        e.Handled = true;
        try { UiServices.Instance.ShowErrorAsync(e.Exception); }
        catch { MessageBox.Show(Loc.Instance.T("Err.Unexpected"), "AG WELRAREN"); }
    }

    /// <summary>Shut down and start the process again - the demo's reset and backup restore
    /// both need every open handle on the database to be gone first.</summary>
    public static void RestartIn(bool demo)
    {
        // If the process path is unknown, no new process starts, but this one still shuts down.
        var exe = Environment.ProcessPath;
        if (exe is not null)
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(exe,
                (demo || Edition.DemoOnly) ? "--restarted --demo" : "--restarted") { UseShellExecute = false });
        // The new copy starts before this one exits, and --restarted makes it wait up to 15
        // seconds for the mutex.
        Current.Shutdown();
    }

    /// <summary>Restart in the current mode (real or demo) - no database handle may outlive
    /// the app that opened it.</summary>
    public static void Restart() => RestartIn(Services.GetRequiredService<IAppPaths>().IsDemo);

    protected override void OnExit(ExitEventArgs e)
    {
        try
        {
            // GetService returns null for unregistered services. Logout is given at most two
            // seconds so exit is never held up.
            var session = _services?.GetService<GalreVik.Application.Security.ISessionContext>();
            var auth = _services?.GetService<GalreVik.Application.Security.IAuthenticationService>();
            if (session?.Current is not null && auth is not null)
                Task.Run(() => auth.LogoutAsync()).Wait(2000);
        }
        catch { /* never block exit */ }
        _log?.Info("AG WELRAREN exit");
        // The container is disposed before the mutex is released, so its services are gone before
        // a waiting copy proceeds.
        _services?.Dispose();
        _singleInstance?.Dispose();
        base.OnExit(e);
    }
}
