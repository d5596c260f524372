namespace GalreVik.App.ViewModels.Pages;

/// <summary>
/// One label/value row of a dashboard card.
/// </summary>
public sealed record SummaryLineVm(string Label, string Value, bool Strong = false, string? Kind = null);
