/*
 * Publishes subscribed reports on each call. It loads every subscription with its report and keeps
 * the due ones. Each due report is rendered through ReportExecutionService in the workspace
 * hierarchy and sent with a ReportPublishedNotification. A log row and the new last publication
 * time are then saved. A failing subscription is logged and skipped, so the rest still go out.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using RallavikSystems.Em2s.Execution;
using RallavikSystems.Em2s.Runtime;
using Lordetro.Em2s.Application.Hierarchy;
using Lordetro.Em2s.Application.Notification;
using Lordetro.Em2s.Application.Reporting.Repository.Sql;
using Lordetro.Em2s.Application.Reporting.User.Subscription.Notification;

namespace Lordetro.Em2s.Application.Reporting.User;

public interface IReportPublisher
{
    Task PublishAsync(ITaskProgress progress, CancellationToken cancellationToken = default);
}

public class ReportPublisher(ReportingDbContext db, IReportExecutionService executionService, INotificationService notificationService, ITimeService timeService, ILogger<ReportPublisher> logger) : IReportPublisher
{
    // Sends each due subscription's report, rendered at the current time, to its subscriber.
    public async Task PublishAsync(ITaskProgress progress, CancellationToken cancellationToken = default)
    {
        var now = timeService.GetCurrentUtcTime();
        // An inner join, so subscriptions whose report no longer exists are left out.
        var candidates = await db.ReportSubscriptions.Join(db.Reports, s => s.ReportId, r => r.Id, (s, r) => new { Subscription = s, Report = r }).ToListAsync(cancellationToken);
        // IsDue runs in memory after all pairs are loaded. A subscription last published inside
        // one period of its report's type becomes due once now reaches that period's End, so a
        // subscription gets at most one publication per period.
        var due = candidates.Where(c => IsDue(c.Subscription, c.Report, now)).ToList();

        for (var i = 0; i < due.Count; i++)
        {
            try
            {
                await PublishAsync(due[i].Subscription, due[i].Report, now, cancellationToken);
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                // Clearing the tracker drops the failed publication's pending log row and
                // subscription update, so the next subscription's SaveChanges does not write them
                // again; the notification may already have been sent.
                db.ChangeTracker.Clear();
                logger.LogError(e, "Publishing report {Report} to {Subscriber} failed", due[i].Report.Name, due[i].Subscription.Subscriber);
            }

            // Failed subscriptions count too, so progress always reaches due.Count.
            progress.Report(i + 1, due.Count);
        }
    }

    // Due when never published, or when the period of its report's type that held the last publication has ended.
    public static bool IsDue(ReportSubscription subscription, Report report, DateTime now) =>
        subscription.LastPublishedAt is not { } last || ReportType.FromId(report.TypeId).GetPeriod(last).End <= now;

    private async Task PublishAsync(ReportSubscription subscription, Report report, DateTime now, CancellationToken cancellationToken)
    {
        // Rendered with no data filter, so the filter name is the report's parent node;
        // RenderAsync also saves its own log row.
        var file = await executionService.RenderAsync((string)DefaultHierarchyDefinitions.WorkspaceHierarchy, report.Id, "docx", now, null, cancellationToken);
        var type = ReportType.FromId(report.TypeId);
        // Recomputed with the same now that RenderAsync used, so the notification names the period
        // that was rendered.
        var (start, end) = type.GetPeriod(now);
        var notification = new ReportPublishedNotification(report.Name, type.Name, start, end);
        await notificationService.SendAsync(ReportPublishedNotification.TemplateName, subscription.Subscriber, notification.ToValues(), file.FileName, file.Content, cancellationToken);

        db.Add(new ReportLog(Guid.NewGuid(), report.Id, timeService.GetCurrentUtcTime(), $"Published {file.FileName} to {subscription.Subscriber}"));
        // A with copy marked for update because queries are untracked; LastPublishedAt is the
        // run's start time, not the send time.
        db.Update(subscription with { LastPublishedAt = now });
        await db.SaveChangesAsync(cancellationToken);
    }
}
