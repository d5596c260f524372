namespace GalreVik.Application.Hardware;

/// <summary>An image printed on the receipt, scaled to the given width in millimetres.</summary>
public sealed record PrintImage(byte[] Png, double WidthMm) : PrintBlock;

/// <summary>A banner line printed on the receipt.</summary>
public sealed record PrintBanner(string Text) : PrintBlock;
