namespace GalreVik.Application.Menu;

/// <summary>What QR export produced.</summary>
public sealed record QrMenuExport(string Folder, string MenuPage, string CardsPage, string QrImage, int Items, int Tables);
