/*
 * Shared device status values and text alignment used by the hardware services.
 */
namespace GalreVik.Application.Hardware;

/// <summary>A device store would render for status (spec §19.3): Ready, Simulation, Not configured, Offline, Error.</summary>
public enum DeviceState
{
    /// <summary>
    /// Listed first, so an unset DeviceState value reads as NotConfigured.
    /// </summary>
    NotConfigured,
    Ready,
    Offline,
    Error,
    Simulation,
}

public enum PrintAlign { Start, Center, End }
