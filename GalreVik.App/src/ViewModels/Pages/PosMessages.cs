/*
 * Messages carrying the order or table id targeted by a POS click.
 */
namespace GalreVik.App.ViewModels.Pages;

public sealed record PosOpenOrder(Guid OrderId);

/// <summary>An empty table clicked on the POS map — asks for a name to open a new tab.</summary>
public sealed record PosNewTableOrder(Guid TableId);
