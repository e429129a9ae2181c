/*
 * Carries the data for the report-published message and turns it into name/value pairs keyed by
 * property name. Both period dates are formatted as year-month-day, dropping the time.
 */
namespace Lordetro.Em2s.Application.Reporting.User.Subscription.Notification;

// What the ReportPublished notification carries to its template's {{Key}} placeholders.
public record ReportPublishedNotification(string ReportName, string ReportType, DateTime PeriodStart, DateTime PeriodEnd)
{
    public const string TemplateName = "ReportPublished";

    public IReadOnlyDictionary<string, string> ToValues() => new Dictionary<string, string>
    {
        [nameof(ReportName)] = ReportName,
        [nameof(ReportType)] = ReportType,
        [nameof(PeriodStart)] = PeriodStart.ToString("yyyy-MM-dd"),
        [nameof(PeriodEnd)] = PeriodEnd.ToString("yyyy-MM-dd"),
    };
}
