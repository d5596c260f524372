namespace GalreVik.App.ViewModels;

/// <summary>One solid line for the customer print layout — quantity, item, details (pasta,
/// build) and the line total.</summary>
public sealed record CustomerLineVm(string Quantity, string Name, string Details, string Amount);
