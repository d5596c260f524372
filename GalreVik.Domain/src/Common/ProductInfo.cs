/*
 * These const strings are copied into callers at build time, so changing them needs a rebuild of
 * those callers.
 */
namespace GalreVik.Domain.Common;

/// <summary>
/// Build-time product identity: the product name and copyright line.
/// </summary>
public static class ProductInfo
{
    public const string Name = "AG WELRAREN";
    public const string Copyright = "ZALLENO ALL RIGHTS RESERVED";
}
