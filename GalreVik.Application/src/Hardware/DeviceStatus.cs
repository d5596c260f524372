namespace GalreVik.Application.Hardware;

/// <summary>
/// A device readiness snapshot.
/// </summary>
/// <param name="State">The readiness state.</param>
/// <param name="Detail">Optional diagnostic detail.</param>
public sealed record DeviceStatus(DeviceState State, string? Detail = null)
{
    /// <summary>True for simulated devices.</summary>
    public bool IsSimulation => State == DeviceState.Simulation;

    /// <summary>True when the device may be used for core operations.</summary>
    public bool IsUsable => State is DeviceState.Ready or DeviceState.Simulation;
}
