/*
 * Places where a sealed value (the trial state, the licence's last-seen mark) is kept: a file in
 * the data root, and a copy outside it so that deleting the folder does not reset it — on Windows
 * the value <name> under HKCU\Software\GalreVik, elsewhere the file <ApplicationData>/GalreVik/<name>.
 * Reading and writing are best effort: a slot that cannot be used reads as empty and ignores writes.
 */
using System.Runtime.Versioning;
using System.Security;
using Microsoft.Win32;

namespace GalreVik.Infrastructure;

/// <summary>One place holding a sealed value.</summary>
public sealed class SealedSlot(Func<string?> read, Action<string> write)
{
    /// <summary>The stored value, or <c>null</c> when the slot is missing or unreadable.</summary>
    public string? Read()
    {
        try { return read(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SecurityException) { return null; }
    }

    /// <summary>Stores <paramref name="value"/>; IO, permission and security errors are swallowed.</summary>
    public void Write(string value)
    {
        try { write(value); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SecurityException) { }
    }
}

public static class SealedSlots
{
    /// <summary>The two slots of <paramref name="name"/>: <paramref name="fileName"/> in <paramref name="dir"/>, and the copy outside the data root.</summary>
    public static IReadOnlyList<SealedSlot> For(string name, string fileName, string dir) =>
    [
        FileSlot(Path.Combine(dir, fileName)),
        OperatingSystem.IsWindows() ? RegistrySlot(name) : FileSlot(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify), "GalreVik", name)),
    ];

    private static SealedSlot FileSlot(string path) => new(
        () => File.Exists(path) ? File.ReadAllText(path) : null,
        value =>
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, value);
        });

    [SupportedOSPlatform("windows")]
    private static SealedSlot RegistrySlot(string name) => new(
        () =>
        {
            using var key = Registry.CurrentUser.OpenSubKey(@"Software\GalreVik");
            return key?.GetValue(name) as string;
        },
        value =>
        {
            using var key = Registry.CurrentUser.CreateSubKey(@"Software\GalreVik");
            key.SetValue(name, value);
        });
}
