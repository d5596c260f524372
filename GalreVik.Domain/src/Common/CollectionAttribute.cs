/*
 * Declares a class-only attribute that carries a single collection name.
 */
namespace GalreVik.Domain.Common;

/// <summary>Maps a domain type to its storage collection.</summary>
[AttributeUsage(AttributeTargets.Class)]
public sealed class CollectionAttribute(string name) : Attribute
{
    public string Name { get; } = name;
}
