/*
 * Holds one audit entry: its sequence, time, acting user and terminal, the action and affected
 * entity, any authoriser and method, a reason, before and after values as strings, and the chain
 * hashes.
 */
using GalreVik.Domain.Common;

namespace GalreVik.Domain.Audit;

/// <summary>
/// One row of the tamper-evident trail. Each row carries the hash of the previous row
/// (<see cref="PrevHash"/>) alongside its own <see cref="Hash"/>, so editing or deleting any row breaks the chain.
/// </summary>
public sealed class AuditLog : Entity
{
    /// <summary>
    /// Sequence is a long, so the numbering does not wrap at the int limit.
    /// </summary>
    public long Sequence { get; set; }
    public DateTime Timestamp { get; set; }
    public Guid? UserId { get; set; }
    public string? UserName { get; set; }
    public string Action { get; set; } = "";
    public string? Description { get; set; }
    public string? EntityType { get; set; }
    public Guid? EntityId { get; set; }
    public string? EntityRef { get; set; }
    public string? TerminalName { get; set; }
    public Guid? AuthorizedById { get; set; }
    public string? AuthorizedByName { get; set; }
    public string? AuthMethod { get; set; }
    public string? Reason { get; set; }
    public string? BeforeValue { get; set; }
    public string? AfterValue { get; set; }
    /// <summary>
    /// PrevHash is nullable, so a row can carry none. Hash is not computed in this class.
    /// </summary>
    public string? PrevHash { get; set; }
    public string Hash { get; set; } = "";
}
