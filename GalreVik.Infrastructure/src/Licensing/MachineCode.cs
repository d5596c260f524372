/*
 * Derives a short code identifying this PC from the registry MachineGuid and the Windows system
 * volume serial. The two values are joined, hashed with SHA-256, and 80 bits of the hash become
 * sixteen base32 characters in four dash-separated groups. Current gathers the identifiers and
 * hands them to From. Normalize reduces a typed code to letters and digits only, so input with
 * dashes or lowercase still compares equal.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace GalreVik.Infrastructure.Licensing;

/// <summary>Stable, human-transcribable code identifying this PC.</summary>
/// <remarks>
/// It is not DRM — anyone with admin rights can defeat it — so it only
/// discourages casual sharing.
/// </remarks>
public static class MachineCode
{
    /// <summary>Base32 alphabet without look-alike letters (no I, L, O, U) for the operator-facing code.</summary>
    private const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

    /// <summary>Code for the current machine: MachineGuid + system volume serial, hashed.</summary>
    public static string Current()
    {
        var guid = "";
        try
        {
            // The 64-bit view is opened explicitly so that a 32-bit process still reads the native
            // MachineGuid. If the value is missing, guid stays empty and the source becomes
            // "|serial".
            using var view = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var key = view.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            guid = key?.GetValue("MachineGuid") as string ?? "";
        }
        catch
        {
            // Sandboxed/odd hosts: fall back to the volume serial alone.
        }
        return From($"{guid}|{SystemVolumeSerial()}");
    }

    /// <summary>Deterministic code for any identity string.</summary>
    public static string From(string source)
    {
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes("AGV machine v1|" + source));
        var sb = new StringBuilder();
        for (var i = 0; i < 16; i++)
        {
            var bitStart = i * 5;                       // base32 element i covers bits [bitStart, bitStart+5)
            // Two bytes are read because a 5-bit field can straddle a byte boundary. The highest
            // bitStart is 75, so the indexes stay within hash bytes 0 to 10.
            var window = (hash[bitStart / 8] << 8) | hash[bitStart / 8 + 1];
            // Example: i = 1 gives bitStart 5 and window = byte0<<8 | byte1. Shifting right by 11
            // − 5 = 6 keeps bits 5 to 9.
            var value = (window >> (11 - bitStart % 8)) & 0x1F;
            if (i > 0 && i % 4 == 0)
                sb.Append('-');
            sb.Append(Alphabet[value]);
        }
        return sb.ToString();
    }

    /// <summary>Comparison form: uppercase alphanumerics only (operators type dashes/lowercase).</summary>
    public static string Normalize(string code) =>
        new((code ?? "").ToUpperInvariant().Where(char.IsLetterOrDigit).ToArray());

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool GetVolumeInformation(string root, StringBuilder name, int nameSize,
        out uint serial, out uint maxComponent, out uint flags, StringBuilder fsName, int fsNameSize);

    private static uint SystemVolumeSerial()
    {
        try
        {
            var root = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows)) ?? "C:\\";
            return GetVolumeInformation(root, null!, 0, out var serial, out _, out _, null!, 0) ? serial : 0;
        }
        catch
        {
            return 0;
        }
    }
}
