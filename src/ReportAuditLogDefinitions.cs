/*
 * Declares the reporting audit category and two actions under it, report subscribed and report
 * unsubscribed, each with display text taken from localized resources. ReportingModule registers
 * both actions with the audit feature.
 */
using RallavikSystems.Em2s;
using Lordetro.Em2s.Application.Audit;

namespace Lordetro.Em2s.Application.Reporting;

internal static class ReportAuditLogDefinitions
{
    internal static readonly AuditLogCategory ReportLog = AuditLogCategory.Create(
        nameof(ReportLog),
        LocalizableString.FromResource(() => ReportingUIResources.ReportCategoryAudit)
    );

    /// <summary>
    /// Each action links back to the ReportLog category, so both appear grouped under one category.
    /// </summary>
    internal static readonly AuditLogActionDefinition ReportSubscribed = AuditLogActionDefinition.Create(
        ReportLog,
        nameof(ReportSubscribed),
        LocalizableString.FromResource(() => ReportingUIResources.ReportSubscribedAudit)
    );

    internal static readonly AuditLogActionDefinition ReportUnsubscribed = AuditLogActionDefinition.Create(
        ReportLog,
        nameof(ReportUnsubscribed),
        LocalizableString.FromResource(() => ReportingUIResources.ReportUnsubscribedAudit)
    );
}
