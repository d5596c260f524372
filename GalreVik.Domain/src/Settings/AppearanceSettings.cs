/*
 * The screen language ("ar" or "en", Arabic by default) and the interface scale (1.0 = 100 %).
 */
namespace GalreVik.Domain.Settings;

public sealed class AppearanceSettings : ISettingsSection
{
    public string Language { get; set; } = "ar";
    public double FontScale { get; set; } = 1.0;
}
