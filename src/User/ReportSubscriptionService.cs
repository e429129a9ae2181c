/*
 * Lists, creates and deletes report subscriptions in the reporting database through Entity
 * Framework Core. A listing combines whichever filters are set and returns matches oldest first.
 * Creation stamps the time from the injected time service and saves at once. Deletion runs one
 * set-based delete without loading the row.
 */
using Microsoft.EntityFrameworkCore;
using RallavikSystems.Em2s.Runtime;
using Lordetro.Em2s.Application.Reporting.Repository.Sql;

namespace Lordetro.Em2s.Application.Reporting.User;

public interface IReportSubscriptionService
{
    Task<IReadOnlyCollection<ReportSubscription>> ListAsync(ReportSubscriptionsQuery query, CancellationToken cancellationToken = default);

    Task<ReportSubscription> CreateAsync(ReportSubscriptionCreationRequest request, CancellationToken cancellationToken = default);

    Task<bool> DeleteAsync(Guid subscriptionId, CancellationToken cancellationToken = default);
}

public class ReportSubscriptionService(ReportingDbContext db, ITimeService timeService) : IReportSubscriptionService
{
    // Each criterion that is set narrows the list.
    public async Task<IReadOnlyCollection<ReportSubscription>> ListAsync(ReportSubscriptionsQuery query, CancellationToken cancellationToken = default) =>
        await db.ReportSubscriptions
            .Where(s => (query.ReportId == null || s.ReportId == query.ReportId)
                && (query.Subscriber == null || s.Subscriber == query.Subscriber)
                && (query.SubscriptionId == null || s.Id == query.SubscriptionId))
            .OrderBy(s => s.CreatedAt).ToListAsync(cancellationToken);

    public async Task<ReportSubscription> CreateAsync(ReportSubscriptionCreationRequest request, CancellationToken cancellationToken = default)
    {
        // CreatedAt comes from the time service rather than the system clock, and LastPublishedAt
        // starts as null.
        var subscription = new ReportSubscription(Guid.NewGuid(), request.ReportId, request.Subscriber, timeService.GetCurrentUtcTime(), null);
        db.Add(subscription);
        // The row is written before returning. A database failure throws here, so the caller never
        // gets a record that was not saved.
        await db.SaveChangesAsync(cancellationToken);
        return subscription;
    }

    /// <summary>
    /// ExecuteDeleteAsync runs directly in the database, outside change tracking. An unknown id
    /// deletes zero rows and gives false, not an exception.
    /// </summary>
    public async Task<bool> DeleteAsync(Guid subscriptionId, CancellationToken cancellationToken = default) =>
        await db.ReportSubscriptions.Where(s => s.Id == subscriptionId).ExecuteDeleteAsync(cancellationToken) > 0;
}
