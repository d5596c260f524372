/*
 * The program's container, started as App.ConfigureServices and App.OnStartup start it, on a
 * temporary data root: the core and hardware registrations, the installed build's licence (the
 * App's own LicenseService over the trial) and a UI language; then the settings loaded, the seed
 * when users exist, this terminal, the device settings, first-run setup when no user exists, and
 * the administrator signed in. The provider is built with ValidateOnBuild and ValidateScopes.
 */
using GalreVik.App.Infrastructure;
using GalreVik.Application.Abstractions;
using GalreVik.Application.Common;
using GalreVik.Application.Hardware;
using GalreVik.Application.Printing;
using GalreVik.Application.Security;
using GalreVik.Domain.Security;
using GalreVik.Domain.Settings;
using GalreVik.Hardware;
using GalreVik.Infrastructure;
using Microsoft.Extensions.DependencyInjection;

namespace GalreVik.Tests;

/// <summary>
/// <c>await using var host = await TestHost.StartAsync();</c> gives a container with the
/// administrator signed in; <see cref="Get{T}"/> resolves from it.
/// </summary>
public sealed class TestHost : IAsyncDisposable
{
    public const string AdminUsername = "admin", AdminPassword = "Admin1234", RestaurantName = "Test Restaurant";

    /// <summary>Serialises the moments a host points the trial's outside slot (XDG_CONFIG_HOME) at its folder.</summary>
    static readonly object EnvGate = new();

    readonly DateTime _buildUtc;
    readonly int _hardLimitDays;
    bool _ownsDir;

    /// <summary>The host's folder: the data root is <c>Dir/root</c>, the trial's outside slot is under <c>Dir/config</c>.</summary>
    public string Dir { get; }
    public AppPaths Paths { get; }
    /// <summary>Everything registered, the App's own registrations included.</summary>
    public IServiceCollection Registrations { get; }
    public ServiceProvider Services { get; }

    public T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    TestHost(string dir, bool ownsDir, DateTime buildUtc, int hardLimitDays)
    {
        (Dir, _ownsDir, _buildUtc, _hardLimitDays) = (dir, ownsDir, buildUtc, hardLimitDays);
        Paths = new AppPaths(false, Path.Combine(dir, "root"));
        Paths.EnsureCreated();
        var services = new ServiceCollection();
        ServiceRegistration.AddAgRestaurantCore(services, Paths);
        HardwareRegistration.AddAgRestaurantHardware(services);
        // The installed, non-portable build. On Windows the trial's outside slots are this user's
        // registry, which a test must not touch: there the core's open gate stays.
        if (!OperatingSystem.IsWindows())
        {
            var root = Paths.Root;
            var license = new LicenseService(root, () => TrialLicense.CheckAndRecord(buildUtc, hardLimitDays, root), acceptsKeys: false);
            services.AddSingleton(license);
            services.AddSingleton<ILicenseGate>(license);
        }
        services.AddSingleton<IUiLanguage>(new English());
        Registrations = services;
        Services = services.BuildServiceProvider(new ServiceProviderOptions { ValidateOnBuild = true, ValidateScopes = true });
    }

    /// <param name="dir">A folder a host used before (its <see cref="Dir"/>), to start on that data again; null starts
    /// on a new folder, deleted when the host is disposed.</param>
    /// <param name="buildUtc">The build date the trial counts from (default now).</param>
    /// <param name="hardLimitDays">The trial build's day limit from the build date; 0, as in a non-trial build, sets none.</param>
    public static async Task<TestHost> StartAsync(string? dir = null, DateTime? buildUtc = null, int hardLimitDays = 0)
    {
        var host = new TestHost(dir ?? Path.Combine(Path.GetTempPath(), "galrevik-host-" + Guid.NewGuid().ToString("N")),
            dir is null, buildUtc ?? DateTime.UtcNow, hardLimitDays);
        try { await host.BootAsync(); }
        catch { await host.DisposeAsync(); throw; }
        return host;
    }

    async Task BootAsync()
    {
        var settings = Get<ISettingsService>();
        await settings.LoadAsync();
        var store = Get<IDataStore>();
        if (await store.CountAsync<User>() > 0)
            await store.TransactAsync(tx => Get<ISeedService>().SeedAsync(tx));
        await Get<IHardwareConfigService>().EnsureTerminalAsync(TerminalIdentity.Load(Paths), Environment.MachineName);
        Get<INfcReaderService>().Configure(settings.Current<NfcSettings>());
        Get<IBarcodeScannerService>().Configure(settings.Current<BarcodeSettings>());

        var auth = Get<IAuthenticationService>();
        if (await auth.IsSetupRequiredAsync())
            await auth.CompleteSetupAsync(new SetupRequest
            {
                RestaurantNameEn = RestaurantName, AdminUsername = AdminUsername, AdminFullName = "Test Administrator",
                Password = AdminPassword, Language = "en",
            });
        await SignInAsync(AdminUsername, AdminPassword);

        // The licence is judged now, with the outside slot in this host's folder; the verdict is
        // kept for the day, so later checks read no slot (and tests may run side by side).
        if (Services.GetService<LicenseService>() is { } license)
            lock (EnvGate)
            {
                var config = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Dir, "config"));
                try { _ = license.State; }
                finally { Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config); }
            }
    }

    /// <summary>Signs <paramref name="username"/> in through the authentication service (the session changes to them).</summary>
    public Task<UserSession> SignInAsync(string username, string password) =>
        Get<IAuthenticationService>().LoginAsync(username, password);

    /// <summary>Creates a user holding the system role <paramref name="roleKey"/> (as the signed-in user); sign in with <see cref="SignInAsync"/>.</summary>
    public async Task<User> AddUserAsync(string username, string password, string roleKey = SystemRoles.Cashier, string? pin = null)
    {
        var users = Get<IUserService>();
        var role = (await users.GetRolesAsync()).First(r => r.SystemKey == roleKey);
        return await users.SaveUserAsync(new UserEdit
        {
            Username = username, FullName = username, Password = password, Pin = pin, RoleIds = [role.Id], MustChangePassword = false,
        });
    }

    /// <summary>Stops this container and starts a new one on the same folder, as a restart of the program does; the new host owns the folder.</summary>
    public async Task<TestHost> RestartAsync()
    {
        await Services.DisposeAsync();
        var next = await StartAsync(Dir, _buildUtc, _hardLimitDays);
        (next._ownsDir, _ownsDir) = (_ownsDir, false);
        return next;
    }

    public async ValueTask DisposeAsync()
    {
        await Services.DisposeAsync();
        if (_ownsDir && Directory.Exists(Dir)) Directory.Delete(Dir, true);
    }

    /// <summary>Stands in for the App's Loc (its IUiLanguage).</summary>
    sealed class English : IUiLanguage
    {
        public bool IsArabic => false;
    }
}

/// <summary>Tests that point XDG_CONFIG_HOME somewhere for their whole run: they run alone, after the others.</summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class EnvironmentCollection
{
    public const string Name = "Environment";
}
