/*
 * The business day: a moment before the day's start hour still belongs to the previous day, and a
 * business day runs from its start hour to the same hour the next calendar day.
 */
namespace GalreVik.Application.Common;

public static class BusinessCalendar
{
    /// <summary>With a start hour of 4, 02:30 on the 10th belongs to the 9th.</summary>
    public static DateOnly DateOf(DateTime at, int dayStartHour) => DateOnly.FromDateTime(at.AddHours(-dayStartHour));

    /// <summary>The half-open window [day + start hour, next day + start hour).</summary>
    public static (DateTime Start, DateTime End) Range(DateOnly day, int dayStartHour)
    {
        var start = day.ToDateTime(TimeOnly.MinValue).AddHours(dayStartHour);
        return (start, start.AddDays(1));
    }
}
