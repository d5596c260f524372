namespace GalreVik.App.ViewModels;

/// <summary>Bootstrap akışındaki aktif ekran modu.</summary>
public enum ShellMode { Starting, Setup, Login, Main }
