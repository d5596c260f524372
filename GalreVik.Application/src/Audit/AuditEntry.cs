/*
 * Carries one audited fact into AuditService, which copies it into an AuditLog row. Every property
 * except Action is optional.
 */
using GalreVik.Application.Security;

namespace GalreVik.Application.Audit;

/// <summary>
/// Hecho a registrar. Los campos textuales del usuario se toman de la
/// <c>ISessionContext</c> salvo que se den explícitamente (p.ej. el admin que
/// audita a otro usuario).
/// </summary>
public sealed class AuditEntry(string action)
{
    public string Action { get; } = action;
    public string? Description { get; init; }

    public string? EntityType { get; init; }
    public Guid? EntityId { get; init; }
    /// <summary>N.º de pedido/factura u otra referencia legible.</summary>
    public string? EntityRef { get; init; }

    /// <summary>La huella "Autorizó" cuando la acción fue revalidada.</summary>
    public ApprovalOutcome? Approval { get; init; }
    /// <summary>
    /// AuditService stores Reason when it is set and otherwise falls back to the approval's reason.
    /// </summary>
    public string? Reason { get; init; }
    /// <summary>
    /// Before and After are cut to their first 20,000 characters when written.
    /// </summary>
    public string? Before { get; init; }
    public string? After { get; init; }
    public Guid? UserId { get; init; }
    public string? UserName { get; init; }
}
