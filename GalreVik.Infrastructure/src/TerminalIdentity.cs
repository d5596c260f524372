/*
 * Gives this PC its terminal id: a Guid kept in Data/terminal.id, created on the first start and
 * read back unchanged on every later one.
 */
using GalreVik.Application.Abstractions;

namespace GalreVik.Infrastructure;

public static class TerminalIdentity
{
    /// <summary>
    /// The stored id; a valid file is never rewritten, because its creation time also witnesses the
    /// first use. A missing or unreadable file gets a new id.
    /// </summary>
    public static Guid Load(IAppPaths paths)
    {
        var file = Path.Combine(paths.DataDirectory, "terminal.id");
        if (File.Exists(file) && Guid.TryParse(File.ReadAllText(file).Trim(), out var id)) return id;
        id = Guid.NewGuid();
        File.WriteAllText(file, id.ToString());
        return id;
    }
}
