/*
 * Holds a login candidate's identity, display names and whether a PIN is set.
 */
namespace GalreVik.Application.Security;

public sealed record LoginUser(Guid Id, string Username, string FullName, string FullNameAr, bool HasPin);
