/*
 * The public address of the QR web menu; null until set.
 */
namespace GalreVik.Domain.Settings;

public sealed class QrMenuSettings : ISettingsSection
{
    public string? MenuUrl { get; set; }
}
