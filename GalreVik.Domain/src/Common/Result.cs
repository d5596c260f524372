/*
 * Defines the exceptions that domain rules throw. A base class carries a localisation key and its
 * arguments, and subclasses for a denied permission, a PIN authorisation, not-found and
 * concurrency each fix their own key. A separate storage error sits outside that family.
 */
namespace GalreVik.Domain.Common;

/// <summary>
/// Thrown by domain rules. <see cref="Code"/> is a localisation key — the API returns it verbatim and the
/// client renders it in its own language, so the same exception serves English and Arabic users.
/// </summary>
public class BusinessException(string code, params object[] args) : Exception(code)
{
    /// <summary>
    /// The key is also passed as the Exception message, so logs show the key rather than translated
    /// text.
    /// </summary>
    public string Code { get; } = code;
    public object[] Args { get; } = args;
}

public sealed class PermissionDeniedException(string permission) : BusinessException("Err.Permission", permission)
{
    public string Permission { get; } = permission;
}

/// <summary>
/// Thrown when an action is blocked but a user holding <see cref="Permissions"/> can authorise it with a
/// PIN — a cash refund, a discount above the limit, a price change. The client surfaces a PIN prompt and
/// retries with the approver's id; the rule, not the client, is what decides whether the retry succeeds.
/// </summary>
public sealed class AuthorizationRequiredException(string code, IReadOnlyList<string> permissions, params object[] args)
    : BusinessException(code, args)
{
    public IReadOnlyList<string> Permissions { get; } = permissions;
}

public sealed class NotFoundException(string entity) : BusinessException("Err.NotFound", entity);

public sealed class ConcurrencyException(string entity) : BusinessException("Err.Concurrency", entity);

/// <summary>
/// StorageException derives from Exception directly, so catching BusinessException does not catch
/// it.
/// </summary>
public sealed class StorageException(string message, Exception? inner = null) : Exception(message, inner);
