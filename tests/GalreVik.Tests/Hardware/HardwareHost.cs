/*
 * A container with the hardware registration and the few core singletons the device services take
 * (paths on a temporary root, event bus, clock, logger), recording every SimulatedOutput published.
 * The full core registration replaces these singletons once it exists.
 */
using GalreVik.Application.Abstractions;
using GalreVik.Hardware;
using GalreVik.Infrastructure;
using GalreVik.Infrastructure.Logging;
using Microsoft.Extensions.DependencyInjection;

namespace GalreVik.Tests.Hardware;

public sealed class HardwareHost : IDisposable
{
    readonly string _dir = Path.Combine(Path.GetTempPath(), "galrevik-hw-" + Guid.NewGuid().ToString("N"));
    readonly ServiceProvider _services;

    public List<SimulatedOutput> Outputs { get; } = [];

    public HardwareHost()
    {
        var services = new ServiceCollection();
        services.AddSingleton<IAppPaths>(new AppPaths(false, _dir));
        services.AddSingleton<IEventBus, EventBus>();
        services.AddSingleton<IClock, SystemClock>();
        services.AddSingleton<IAppLogger, FileAppLogger>();
        services.AddAgRestaurantHardware();
        _services = services.BuildServiceProvider();
        Get<IEventBus>().Subscribe<SimulatedOutput>(Outputs.Add);
    }

    public T Get<T>() where T : notnull => _services.GetRequiredService<T>();

    public void Dispose()
    {
        _services.Dispose();
        if (Directory.Exists(_dir)) Directory.Delete(_dir, true);
    }
}
