/*
 * Single-member time source; callers read Now instead of the system clock.
 */
namespace GalreVik.Application.Abstractions;

/// <summary>Time source. Injected so shifts, billing and receipts are testable.</summary>
public interface IClock
{
    DateTime Now { get; }
}
