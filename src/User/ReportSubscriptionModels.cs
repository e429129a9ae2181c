/*
 * Records for report subscriptions: the stored row, the request that creates one, and the optional
 * filters a listing accepts.
 */
namespace Lordetro.Em2s.Application.Reporting.User;

public record ReportSubscription(Guid Id, Guid ReportId, string Subscriber, DateTime CreatedAt, DateTime? LastPublishedAt);

public record ReportSubscriptionCreationRequest(Guid ReportId, string Subscriber);

public record ReportSubscriptionsQuery
{
    public Guid? ReportId { get; init; }

    public string? Subscriber { get; init; }

    public Guid? SubscriptionId { get; init; }
}
