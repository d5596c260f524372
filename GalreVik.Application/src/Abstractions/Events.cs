/*
 * Message records published on the event bus to tell subscribers that a shift, a settings section,
 * a delivery or the menu changed.
 */
namespace GalreVik.Application.Abstractions;

public sealed record ShiftChanged;
public sealed record SettingsChanged(string Section);
public sealed record DeliveryChanged(Guid DeliveryId);
public sealed record MenuChanged;

/// <summary>Record a simulated document/receipt to show in the sales screens.</summary>
public sealed record SimulatedOutput(string Kind, string FilePath, string Description, string Device = "", string Subject = "");
