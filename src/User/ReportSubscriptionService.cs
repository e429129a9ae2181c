namespace Lordetro.Em2s.Application.Reporting.User;

public interface IReportSubscriptionService
{
    Task<IReadOnlyCollection<ReportSubscription>> ListAsync(ReportSubscriptionsQuery query, CancellationToken cancellationToken = default);

    Task<ReportSubscription> CreateAsync(ReportSubscriptionCreationRequest request, CancellationToken cancellationToken = default);

    Task<bool> DeleteAsync(Guid subscriptionId, CancellationToken cancellationToken = default);
}
