/*
 * Collects first-run setup input: restaurant names in English and Arabic, the first admin's
 * credentials, the language (default "ar"), and an optional PIN.
 */
namespace GalreVik.Application.Security;

public sealed class SetupRequest
{
    public string RestaurantNameEn { get; init; } = "";
    public string RestaurantNameAr { get; init; } = "";
    public string AdminUsername { get; init; } = "";
    public string AdminFullName { get; init; } = "";
    public string Password { get; init; } = "";
    public string Language { get; init; } = "ar";
    public string? Pin { get; init; }
}
