/*
 * Stores the license key as a text file beside the data and keeps an HMAC-sealed "last seen" date
 * in every slot returned by SealedSlots.For. LastSeen takes the newest of the readable marks and
 * the newest .json write time under the data folders. RecordSeen writes today's mark only into
 * slots that hold nothing readable or an older date, so moving the clock back cannot lower the
 * stored date. Seal and Open are the only encoding of a mark, and both use the same fixed key.
 */
using System.Text;

namespace GalreVik.Infrastructure.Licensing;

/// <summary>Persists the license key and the last-seen dormancy mark.</summary>
/// <remarks>
/// Plain UTF-8 files in the base directory (read/write on demand, nothing cached).
/// </remarks>
public sealed class LicenseStore
{
    private readonly string _dir;

    /// <param name="baseDirectory">Folder holding the data file (the license sits beside it).</param>
    public LicenseStore(string baseDirectory) => _dir = baseDirectory;

    private string LicenseFile => Path.Combine(_dir, "license.lic");

    /// <summary>Raw key text as stored, or <c>null</c> when none is installed. Never logged.</summary>
    public string? ReadKey() => TryRead(LicenseFile);

    /// <summary>Stores the pasted key (with all whitespace removed) for subsequent launches.</summary>
    public void SaveKey(string key)
    {
        Directory.CreateDirectory(_dir);
        // Whitespace is stripped so that a key pasted with line breaks or spaces is stored as one
        // unbroken string.
        File.WriteAllText(LicenseFile, new string(key.Where(c => !char.IsWhiteSpace(c)).ToArray()));
    }

    /// <summary>Most recent date the app is known to have been in use on this profile (sealed marks in both slots plus data activity); used by the dormancy check.</summary>
    public DateOnly? LastSeen()
    {
        DateOnly? newest = NewestData();
        foreach (var slot in SeenSlots)
        {
            // A slot that fails to open yields null and is skipped, so a missing or forged mark
            // never replaces the result.
            if (Open(slot.Read()) is { } date && (newest is null || date > newest.Value))
                newest = date;
        }
        return newest;
    }

    /// <summary>Newest-survives sealed write of <paramref name="today"/> to both slots.</summary>
    public void RecordSeen(DateOnly today)
    {
        var sealed_ = Seal(today);
        foreach (var slot in SeenSlots)
        {
            // Newest survives, and only a slot that can be cleanly read is trusted as
            // newer: an unreadable slot must never veto the fresh mark.
            var peer = Open(slot.Read());
            // Example: a slot holding day 500 with today at 498 is left untouched, so LastSeen
            // still reports 500.
            if (peer is null || peer.Value < today)
                slot.Write(sealed_);
        }
    }

    private IReadOnlyList<SealedSlot> SeenSlots =>
        SealedSlots.For("LicenseSeen", ".seen", _dir);

    /// <summary>Newest .json write directly under Data or Demo\Data.</summary>
    private DateOnly? NewestData()
    {
        DateTime? newest = null;
        foreach (var root in new[] { Path.Combine(_dir, "Data"), Path.Combine(_dir, "Demo", "Data") })
        {
            try
            {
                if (!Directory.Exists(root))
                    continue;
                // Only files directly inside each folder are scanned, and their local last-write
                // time is later cut to a date.
                foreach (var file in Directory.EnumerateFiles(root, "*.json"))
                {
                    var stamp = File.GetLastWriteTime(file);
                    if (newest is null || stamp > newest.Value)
                        newest = stamp;
                }
            }
            catch
            {
                // Unreadable Data must not veto other evidence.
            }
        }
        return newest is { } n ? DateOnly.FromDateTime(n) : null;
    }

    private static string? TryRead(string path)
    {
        try
        {
            return File.Exists(path) ? File.ReadAllText(path).Trim() : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Unreadable (locked/permissions) yields an empty key, distinct from never-written.
            return "";
        }
    }

    /// <summary>Machine-sealed text form of a date mark (<c>dayNumber|mac</c>).</summary>
    public static string Seal(DateOnly date)
    {
        var day = date.DayNumber.ToString();
        // The HMAC covers the decimal day-number text. Changing the number without recomputing the
        // MAC makes Open reject the mark.
        return day + "|" + Convert.ToBase64String(System.Security.Cryptography.HMACSHA256.HashData(SeenKey, Encoding.UTF8.GetBytes(day)));
    }

    /// <summary>Date carried by a sealed mark, or <c>null</c> when unreadable/unauthentic.</summary>
    public static DateOnly? Open(string? value)
    {
        var parts = (value ?? "").Trim().Split('|');
        if (parts.Length != 2 || !int.TryParse(parts[0], out var day))
            return null;
        try
        {
            var expected = System.Security.Cryptography.HMACSHA256.HashData(SeenKey, Encoding.UTF8.GetBytes(parts[0]));
            // A malformed base64 part or a day number outside DateOnly's range throws, and the
            // catch below turns it into null. A MAC of the wrong length simply compares unequal.
            return System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(Convert.FromBase64String(parts[1]), expected)
                ? DateOnly.FromDayNumber(day) : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>Fixed marking key: resists tool-level forgery, not admin edits.</summary>
    private static readonly byte[] SeenKey =
        System.Security.Cryptography.SHA256.HashData("REPLACE_WITH_SEEN_KEY_SECRET"u8.ToArray());
}
