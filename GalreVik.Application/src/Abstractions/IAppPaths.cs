/*
 * Exposes the root folder, one folder per kind of stored file, and a demo-mode flag, so no other
 * code builds these paths itself.
 */
namespace GalreVik.Application.Abstractions;

/// <summary>Single source of truth for where the application keeps its data.</summary>
public interface IAppPaths
{
    string Root { get; }
    string DataDirectory { get; }
    string ImagesDirectory { get; }
    string BackupsDirectory { get; }
    string LogsDirectory { get; }
    string SimulationDirectory { get; }
    string ExportsDirectory { get; }

    bool IsDemo { get; }
    void EnsureCreated();
}
