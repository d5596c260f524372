/*
 * Provides the base fields every entity shares: id, created and updated stamps with user ids, the
 * originating terminal, and a version.
 */
namespace GalreVik.Domain.Common;

/// <summary>
/// Base for every aggregate. The <see cref="Id"/> is generated when the entity is created.
/// <see cref="Version"/> backs optimistic concurrency.
/// </summary>
public abstract class Entity
{
    /// <summary>
    /// A new Guid is assigned on construction, but the public setter lets a stored value replace
    /// it.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public DateTime CreatedAt { get; set; }
    public Guid? CreatedBy { get; set; }
    public DateTime? UpdatedAt { get; set; }
    public Guid? UpdatedBy { get; set; }
    public Guid? TerminalId { get; set; }
    public int Version { get; set; }
}
