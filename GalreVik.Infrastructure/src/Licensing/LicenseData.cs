/*
 * The content of a licence key once its signature is verified: who it was issued to, the machine
 * it is bound to, its period and the number of devices.
 */
namespace GalreVik.Infrastructure.Licensing;

/// <summary>What a verified licence key grants.</summary>
/// <param name="Id">The licence's own identifier, shown on the licence panel.</param>
/// <param name="Customer">The customer the licence was issued to.</param>
/// <param name="Restaurant">The restaurant it covers.</param>
/// <param name="MachineCode">The <see cref="Licensing.MachineCode"/> of the PC it is bound to.</param>
/// <param name="StartsOn">First day of use.</param>
/// <param name="EndsOn">Last day of use; <see cref="DateOnly.MaxValue"/> for a lifetime licence.</param>
/// <param name="Devices">Number of devices licensed.</param>
public sealed record LicenseData(string Id, string Customer, string Restaurant, string MachineCode,
    DateOnly StartsOn, DateOnly EndsOn, int Devices);
