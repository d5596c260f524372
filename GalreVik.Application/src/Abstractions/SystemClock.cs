/*
 * Supplies the current local time from DateTime.Now.
 */
namespace GalreVik.Application.Abstractions;

public sealed class SystemClock : IClock
{
    public DateTime Now => DateTime.Now;
}
