/*
 * A container with the core and hardware registrations on a temporary data root (nothing started,
 * nobody signed in), recording every SimulatedOutput published. Tests that need the program as it
 * starts use TestHost.
 */
using GalreVik.Application.Abstractions;
using GalreVik.Hardware;
using GalreVik.Infrastructure;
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
        services.AddAgRestaurantCore(new AppPaths(false, _dir));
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
