/*
 * Contract for writing, searching and verifying the audit chain. A write either joins the caller's
 * transaction, so it commits or rolls back with the audited change, or opens its own. AuditService
 * checks the audit.view permission before both searching and verifying.
 */
using GalreVik.Application.Abstractions;
using GalreVik.Domain.Audit;

namespace GalreVik.Application.Audit;

public interface IAuditService
{
    /// <summary>
    /// Escribe el registro dentro de la transacción del hecho auditado: si esta
    /// se revierte, el registro desaparece con ella. Asigna
    /// <c>AuditLog.Sequence</c> y encadena el hash.
    /// </summary>
    Task WriteAsync(IDataTransaction tx, AuditEntry entry);

    /// <summary>Registro atómico propio, para hechos sin transacción de negocio.</summary>
    Task WriteAsync(AuditEntry entry, CancellationToken ct = default);

    /// <summary>Consulta por ventana de fechas; requiere "audit.view".</summary>
    Task<List<AuditLog>> QueryAsync(AuditQuery query, CancellationToken ct = default);

    /// <summary>Recorre toda la cadena reportando el primer eslabón roto.</summary>
    Task<AuditVerification> VerifyAsync(CancellationToken ct = default);
}
