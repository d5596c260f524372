namespace GalreVik.Application.Hardware;

/// <summary>
/// The outcome of a printing/drawer operation.
/// </summary>
/// <param name="Success">Whether the operation succeeded.</param>
/// <param name="Simulated">Whether simulation mode served it.</param>
/// <param name="ErrorKey">A localization key for the failure reason.</param>
/// <param name="Detail">Optional diagnostic detail.</param>
public sealed record HardwareResult(bool Success, bool Simulated = false, string? ErrorKey = null, string? Detail = null)
{
    /// <summary>Creates a success result.</summary>
    /// <param name="simulated">Whether simulation mode served it.</param>
    /// <param name="detail">Optional detail.</param>
    /// <returns>The success result.</returns>
    public static HardwareResult Ok(bool simulated = false, string? detail = null) => new(true, simulated, null, detail);

    ///<summary>Creates a failure result.</summary>
    /// <param name="errorKey">The localization key for the reason.</param>
    /// <param name="detail">Optional detail.</param>
    /// <returns>The failure result.</returns>
    public static HardwareResult Fail(string errorKey, string? detail = null) => new(false, false, errorKey, detail);
}
