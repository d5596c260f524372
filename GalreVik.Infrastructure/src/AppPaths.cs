/*
 * Where the program keeps its files: the root (beside the EXE for a portable copy, else under the
 * user's local application data), a Demo root inside it for demo mode, and one folder per kind of
 * file under the root.
 */
using GalreVik.Application.Abstractions;

namespace GalreVik.Infrastructure;

/// <summary>The folders of one data root; demo mode works in <c>&lt;root&gt;/Demo</c>.</summary>
public sealed class AppPaths(bool demo, string? portableRoot) : IAppPaths
{
    public string Root { get; } = Path.Combine(Path.GetFullPath(portableRoot
        ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GalreVik")), demo ? "Demo" : "");

    public string DataDirectory => Path.Combine(Root, "Data");
    public string ImagesDirectory => Path.Combine(Root, "Images");
    public string BackupsDirectory => Path.Combine(Root, "Backups");
    public string LogsDirectory => Path.Combine(Root, "Logs");
    public string SimulationDirectory => Path.Combine(Root, "Simulation");
    public string ExportsDirectory => Path.Combine(Root, "Exports");

    public bool IsDemo { get; } = demo;

    public void EnsureCreated()
    {
        foreach (var dir in new[] { DataDirectory, ImagesDirectory, BackupsDirectory, LogsDirectory, SimulationDirectory, ExportsDirectory })
            Directory.CreateDirectory(dir);
    }
}
