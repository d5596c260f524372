namespace GalreVik.Application.Hardware;

/// <summary>
/// Readiness state of a peripheral device.
/// </summary>
public enum DeviceState
{
    ///<summary>Connected and usable.</summary>
    Ready,

    /// <summary>Not connected / not found.</summary>
    NotConnected,

    /// <summary>Physically present but failing (for example no paper).</summary>
    Fault,

    /// <summary>Serving a simulated device.</summary>
    Simulation
}
