/*
 * Day close for one calendar date: preview the report, close the day, list past closes, or reopen
 * a day with a reason. Closing and reopening accept an optional approval token.
 */
using GalreVik.Application.Security;
using GalreVik.Domain.Cash;

namespace GalreVik.Application.Cash;

public interface IEndOfDayService
{
    Task<EndOfDayReport> PreviewAsync(DateOnly date, CancellationToken ct = default);
    Task<DayClose> CloseDayAsync(DateOnly date, string notes, ApprovalToken? approval = null, CancellationToken ct = default);
    Task<List<DayClose>> GetClosesAsync(CancellationToken ct = default);
    Task<DayClose> ReopenDayAsync(DateOnly date, string reason, ApprovalToken? approval = null, CancellationToken ct = default);
}
