/*
 * Declares two read-only name properties; implementers choose how the values are set.
 */
namespace GalreVik.Domain.Common;

/// <summary>
/// A dual-named item: an English and an Arabic name.
/// </summary>
public interface IBilingualName
{
    string NameEn { get; }
    string NameAr { get; }
}
