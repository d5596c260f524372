namespace GalreVik.App.Infrastructure;

/// <summary>Hücre hizalaması.</summary>
public enum CellAlign { Start, Center, End }
