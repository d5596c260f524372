/*
 * Approver entry for pick lists. HasPin tells whether PIN sign-in can succeed.
 */
namespace GalreVik.Application.Security;

public sealed record ApproverInfo(Guid Id, string FullName, string FullNameAr, bool HasPin);
