/*
 * Each of the three report types is a fixed instance built from two functions: one maps a date to
 * its period's start, and the other maps that start to the next period's start. GetPeriod chains
 * them, FromId finds a type by its id, and the service exposes the same list.
 */
namespace Lordetro.Em2s.Application.Reporting.User;

// A report type gives the period that holds a date: a day, a week from Monday, or a month.
public sealed class ReportType
{
    public static readonly ReportType Daily = new(1, "Daily", date => date.Date, start => start.AddDays(1));
    /// <summary>
    /// DayOfWeek counts Sunday as 0, so (n + 6) % 7 gives days since Monday. A Sunday gives (0+6)%7
    /// = 6 and moves back six days to Monday; a Monday gives (1+6)%7 = 0.
    /// </summary>
    public static readonly ReportType Weekly = new(2, "Weekly", date => date.Date.AddDays(-(((int)date.DayOfWeek + 6) % 7)), start => start.AddDays(7));
    /// <summary>
    /// Drops the day and the time but keeps the input's Kind, so a UTC date yields a UTC start.
    /// </summary>
    public static readonly ReportType Monthly = new(3, "Monthly", date => new DateTime(date.Year, date.Month, 1, 0, 0, 0, date.Kind), start => start.AddMonths(1));
    public static readonly IReadOnlyList<ReportType> All = [Daily, Weekly, Monthly];

    private readonly Func<DateTime, DateTime> periodStart;
    private readonly Func<DateTime, DateTime> nextPeriodStart;

    private ReportType(int id, string name, Func<DateTime, DateTime> periodStart, Func<DateTime, DateTime> nextPeriodStart)
    {
        Id = id;
        Name = name;
        this.periodStart = periodStart;
        this.nextPeriodStart = nextPeriodStart;
    }

    public int Id { get; }

    public string Name { get; }

    public (DateTime Start, DateTime End) GetPeriod(DateTime date)
    {
        var start = periodStart(date);
        // The end is derived from the start, not from the input. Monthly for the 31st of a month
        // at 15:00 gives midnight on the 1st of that month and midnight on the 1st of the next.
        return (start, nextPeriodStart(start));
    }

    /// <summary>
    /// Single throws when no type matches, as FromId(4) does.
    /// </summary>
    public static ReportType FromId(int id) => All.Single(t => t.Id == id);

    public ReportTypeResultModel ToModel() => new(Id, Name);
}

public interface IReportTypeService
{
    IEnumerable<ReportType> GetReportTypes();
}

public class ReportTypeService : IReportTypeService
{
    public IEnumerable<ReportType> GetReportTypes() => ReportType.All;
}
