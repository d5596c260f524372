/*
 * The business day: moments before the start hour belong to the day before, and a day's window
 * runs from its start hour to the same hour the next day.
 */
using GalreVik.Application.Common;

namespace GalreVik.Tests.Application;

public sealed class BusinessCalendarTests
{
    [Theory]
    [InlineData("2025-03-10T02:30", 4, "2025-03-09")]
    [InlineData("2025-03-10T04:00", 4, "2025-03-10")]
    [InlineData("2025-03-10T23:59", 4, "2025-03-10")]
    [InlineData("2025-03-10T00:00", 0, "2025-03-10")]
    public void DateOf_counts_early_hours_to_the_day_before(string at, int startHour, string expected)
        => Assert.Equal(DateOnly.Parse(expected), BusinessCalendar.DateOf(DateTime.Parse(at), startHour));

    [Fact]
    public void Range_is_the_half_open_window_DateOf_maps_back_to_the_day()
    {
        var day = new DateOnly(2025, 3, 10);
        var (start, end) = BusinessCalendar.Range(day, 4);
        Assert.Equal(new DateTime(2025, 3, 10, 4, 0, 0), start);
        Assert.Equal(new DateTime(2025, 3, 11, 4, 0, 0), end);
        Assert.Equal(day, BusinessCalendar.DateOf(start, 4));
        Assert.Equal(day, BusinessCalendar.DateOf(end.AddTicks(-1), 4));
        Assert.Equal(day.AddDays(1), BusinessCalendar.DateOf(end, 4));
    }
}
