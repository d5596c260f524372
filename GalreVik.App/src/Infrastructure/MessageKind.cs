/*
 * Severity and intent categories for custom message boxes, from information to error.
 */
namespace GalreVik.App.Infrastructure;

public enum MessageKind
{
    Info,
    Question,
    Danger,
    Error,
    Success
}
