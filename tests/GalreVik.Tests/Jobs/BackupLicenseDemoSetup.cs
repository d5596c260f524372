/*
 * Test setup for the demo job: the demo-only build's container on a new demo root
 * (<dir>/root/Demo, as App.OnStartup makes it with Edition.DemoOnly), started as App.OnStartup and
 * ShellVm.StartAsync start it: settings loaded, the seed when users exist, this terminal, and on the
 * first start the demo restaurant (CreateDemoRestaurantAsync: setup, admin signed in, demo data,
 * signed out). The licence is left out (the core's open gate): no demo step sells.
 */
using GalreVik.Application.Abstractions;
using GalreVik.Application.Common;
using GalreVik.Application.Printing;
using GalreVik.Application.Security;
using GalreVik.Domain.Security;
using GalreVik.Hardware;
using GalreVik.Infrastructure;
using Microsoft.Extensions.DependencyInjection;

namespace GalreVik.Tests.Jobs;

sealed class DemoHost : IAsyncDisposable
{
    readonly string _dir = Path.Combine(Path.GetTempPath(), "galrevik-demo-" + Guid.NewGuid().ToString("N"));
    ServiceProvider _services = null!;

    public T Get<T>() where T : notnull => _services.GetRequiredService<T>();

    public static async Task<DemoHost> StartAsync()
    {
        var host = new DemoHost();
        var paths = new AppPaths(true, Path.Combine(host._dir, "root"));
        paths.EnsureCreated();
        var services = new ServiceCollection();
        ServiceRegistration.AddAgRestaurantCore(services, paths);
        HardwareRegistration.AddAgRestaurantHardware(services);
        services.AddSingleton<IUiLanguage>(new Arabic());
        host._services = services.BuildServiceProvider(new ServiceProviderOptions { ValidateOnBuild = true, ValidateScopes = true });
        try { await host.BootAsync(paths); }
        catch { await host.DisposeAsync(); throw; }
        return host;
    }

    async Task BootAsync(AppPaths paths)
    {
        var host = this;
        await host.Get<ISettingsService>().LoadAsync();
        if (await host.Get<IDataStore>().CountAsync<User>() > 0)
            await host.Get<IDataStore>().TransactAsync(tx => host.Get<ISeedService>().SeedAsync(tx));
        await host.Get<IHardwareConfigService>().EnsureTerminalAsync(TerminalIdentity.Load(paths), Environment.MachineName);

        var auth = host.Get<IAuthenticationService>();
        if (await auth.IsSetupRequiredAsync())
        {
            await auth.CompleteSetupAsync(new SetupRequest
            {
                RestaurantNameEn = "Golden Grill", RestaurantNameAr = "المشويات الذهبية", AdminFullName = "مدير النظام",
                AdminUsername = "admin", Password = "Demo1234x", Pin = "1234", Language = "ar",
            });
            await auth.LoginAsync("admin", "Demo1234x");
            try { await host.Get<IDemoDataService>().GenerateAsync(); }
            finally { await auth.LogoutAsync(); }
        }
    }

    public async ValueTask DisposeAsync()
    {
        await _services.DisposeAsync();
        if (Directory.Exists(_dir)) Directory.Delete(_dir, true);
    }

    sealed class Arabic : IUiLanguage
    {
        public bool IsArabic => true;
    }
}
