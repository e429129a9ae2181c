/*
 * Exposes HTTP endpoints to read, list, create, update, clone and delete reports, to view a
 * report's history, to download template files, and to manage a user's report subscriptions. Most
 * actions first load the report through the report service, then pass its ParentId to
 * ReportingAuthorizationCheckerHelper, so permission follows the report's stored parent rather
 * than anything the caller sends. Listing and reading need list rights, changes need edit rights,
 * and subscriptions need generate rights. HierarchyNotFoundException and ReportNotFoundException
 * become 404 responses with a text message. Subscription changes are written to the audit log once
 * they succeed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Lordetro.Em2s.Application.Audit;
using Lordetro.Em2s.Application.Authorization;
using Lordetro.Em2s.Application.Hierarchy;
using Lordetro.Em2s.Application.Web.API;
using Lordetro.Em2s.Application.Web.API.Abstractions.Hierarchy;
using Lordetro.Em2s.Application.Web.API.Identity;

namespace Lordetro.Em2s.Application.Reporting.User
{
    [ApiController]
    [Route("api/em2s.reporting/report")]
    [ApiExplorerSettings(GroupName = ApiGroupNames.ReportingV2)]
    public class ReportController : ControllerBase
    {
        /// <summary>
        /// Answers the list, edit and generate permission checks through the helper; every action
        /// except the template download depends on it.
        /// </summary>
        private readonly IAuthorizationChecker authorizationChecker;
        private readonly IIdentityService identityService;
        /// <summary>
        /// Report service used both to load a report for permission checks and to carry out the
        /// requested operation.
        /// </summary>
        private readonly IReportService reportConfigurationService;
        private readonly IReportSubscriptionService reportSubscriptionService;
        /// <summary>
        /// Records subscribe and unsubscribe events against the current user.
        /// </summary>
        private readonly IAuditLogService auditService;

        public ReportController(
            IReportService reportConfigurationService,
            IIdentityService identityService,
            IAuthorizationChecker authorizationChecker,
            IReportSubscriptionService reportSubscriptionService,
            IAuditLogService auditService)
        {
            this.reportConfigurationService = reportConfigurationService;
            this.identityService = identityService;
            this.authorizationChecker = authorizationChecker;
            this.reportSubscriptionService = reportSubscriptionService;
            this.auditService = auditService;
        }

        [ProducesResponseType(StatusCodes.Status200OK)]
        [ProducesResponseType(StatusCodes.Status403Forbidden)]
        [ProducesResponseType(typeof(string), StatusCodes.Status404NotFound)]
        [HttpGet("{hierarchyName}/{reportId:guid}")]
        public async Task<ActionResult<Report>> GetAsync(string hierarchyName, Guid reportId, ReportQueryExpandType queryExpand, CancellationToken cancellationToken)
        {
            try
            {
                // The report must be loaded before the check below, because permission is decided
                // by the parent it is stored under.
                var result = await reportConfigurationService.GetAsync(hierarchyName, reportId, queryExpand, cancellationToken);

                // A caller without list rights on that parent gets 403 even though the report
                // exists, so a 404 comes only from the service lookup.
                if (!await ReportingAuthorizationCheckerHelper.CanListReportsAsync(authorizationChecker, result.ParentId))
                {
                    return Forbid();
                }

                return this.OkTyped(result);
            }
            catch (HierarchyNotFoundException)
            {
                return NotFound($"Hierarchy {hierarchyName} not found");
            }
            catch (ReportNotFoundException)
            {
                return NotFound($"Report with id {reportId} not found");
            }
        }

        [ProducesResponseType(StatusCodes.Status200OK)]
        [ProducesResponseType(StatusCodes.Status403Forbidden)]
        [ProducesResponseType(StatusCodes.Status404NotFound)]
        [HttpGet("{hierarchyName}/{newParentId:guid}/{reportId:guid}")]
        public async Task<ActionResult<ChangeParentReportResult>> GetByChangingParentAsync(string hierarchyName, Guid newParentId, Guid reportId, CancellationToken cancellationToken)
        {
            try
            {
                // Two checks guard this action. The caller needs list rights on the proposed new
                // parent before the service is asked anything, and below, on the parent of the
                // report the service returns.
                if (!await ReportingAuthorizationCheckerHelper.CanListReportsAsync(authorizationChecker, newParentId))
                {
                    return Forbid();
                }

                var result = await reportConfigurationService.GetByChangingParentAsync(hierarchyName, newParentId, reportId, cancellationToken);

                // Checked against the parent of the report returned by the service, not against
                // newParentId, so both locations must be listable.
                if (!await ReportingAuthorizationCheckerHelper.CanListReportsAsync(authorizationChecker, result.Report.ParentId))
                {
                    return Forbid();
                }

                return this.OkTyped(result);
            }
            catch (HierarchyNotFoundException)
            {
                return NotFound($"Hierarchy {hierarchyName} not found");
            }
            catch (ReportNotFoundException)
            {
                return NotFound($"Report with id {reportId} not found");
            }
        }

        [ProducesResponseType(StatusCodes.Status200OK)]
        [ProducesResponseType(StatusCodes.Status403Forbidden)]
        [ProducesResponseType(typeof(string), StatusCodes.Status404NotFound)]
        [HttpGet("history/{hierarchyName}/{reportId:guid}")]
        public async Task<ActionResult<ICollection<ReportHistoryEntry>>> GetReportHistoryEntriesByDateDescAsync(string hierarchyName, Guid reportId, DateTimeOffset? fromDate, DateTimeOffset? toDate, int skip, int take, CancellationToken cancellationToken)
        {
            try
            {
                // Loaded with no expansion, only to learn its ParentId for the permission check
                // and to turn an unknown id into a 404.
                var report = await reportConfigurationService.GetAsync(hierarchyName, reportId, ReportQueryExpandType.None, cancellationToken);

                if (!await ReportingAuthorizationCheckerHelper.CanListReportsAsync(authorizationChecker, report.ParentId))
                {
                    return Forbid();
                }

                // Both bounds are optional and are converted to UTC DateTime; a null stays null.
                // For example, an offset of +02:00 is shifted back two hours, and skip and take
                // are passed to the service unchanged.
                var result = await reportConfigurationService.GetReportHistoryEntriesByDateDescAsync(reportId, fromDate?.UtcDateTime, toDate?.UtcDateTime, skip, take, cancellationToken);

                return this.OkTyped(result);
            }
            catch (HierarchyNotFoundException)
            {
                return NotFound($"Hierarchy {hierarchyName} not found");
            }
            catch (ReportNotFoundException)
            {
                return NotFound($"Report with id {reportId} not found");
            }
        }

        [ProducesResponseType(StatusCodes.Status403Forbidden)]
        [ProducesResponseType(StatusCodes.Status200OK)]
        [HttpPost("list/{hierarchyName}/{parentId:guid}")]
        public async Task<ActionResult<ReportsChunk>> ListAsync(string hierarchyName, Guid parentId, ReportQueryRecursionOption queryRecursionOption, ReportQueryExpandType queryExpand, int skip, int take, [FromBody] ReportQueryFilter queryFilter, CancellationToken cancellationToken)
        {
            // The permission check uses the parentId from the route, because no single report is
            // loaded here; recursion, expansion, paging and the body filter all go to ListReport.
            if (!await ReportingAuthorizationCheckerHelper.CanListReportsAsync(authorizationChecker, parentId))
            {
                return Forbid();
            }

            var results = await reportConfigurationService.ListReport(hierarchyName, parentId, skip, take, queryRecursionOption, queryExpand, queryFilter, cancellationToken);
            return this.OkTyped(results);
        }

        [ProducesResponseType(StatusCodes.Status204NoContent)]
        [ProducesResponseType(StatusCodes.Status403Forbidden)]
        [ProducesResponseType(typeof(string), StatusCodes.Status404NotFound)]
        [HttpDelete("{hierarchyName}/{reportId:guid}")]
        public async Task<ActionResult> DeleteAsync(string hierarchyName, Guid reportId, CancellationToken cancellationToken)
        {
            try
            {
                // The report is loaded first so that edit rights can be checked on the parent it
                // is stored under.
                var report = await reportConfigurationService.GetAsync(hierarchyName, reportId, ReportQueryExpandType.None, cancellationToken);

                if (!await ReportingAuthorizationCheckerHelper.CanEditReportsAsync(authorizationChecker, report.ParentId))
                {
                    return Forbid();
                }

                // Runs only after the edit check has passed; the response is 204 with no body.
                await reportConfigurationService.DeleteAsync(reportId, cancellationToken);

                return NoContent();
            }
            catch (HierarchyNotFoundException)
            {
                return NotFound($"Hierarchy {hierarchyName} not found");
            }
            catch (ReportNotFoundException)
            {
                return NotFound($"Report with id {reportId} not found");
            }
        }

        [ProducesResponseType(StatusCodes.Status403Forbidden)]
        [ProducesResponseType(StatusCodes.Status404NotFound)]
        [ProducesResponseType(StatusCodes.Status200OK)]
        [HttpPost("clone/{hierarchyName}/{parentId:guid}/{reportId:guid}")]
        public async Task<ActionResult<ReportReference>> CloneReportAsync(
            string hierarchyName,
            Guid parentId,
            Guid reportId,
            CancellationToken cancellationToken)
        {
            // Edit rights on the route parentId are checked before any lookup, so a caller without
            // them gets 403 whether or not the report exists.
            if (!await ReportingAuthorizationCheckerHelper.CanEditReportsAsync(authorizationChecker, parentId))
            {
                return Forbid();
            }

            try
            {
                var report = await reportConfigurationService.GetAsync(hierarchyName, reportId, ReportQueryExpandType.None, cancellationToken);

                // Reading the source also needs list rights on its own parent, so cloning requires
                // edit rights on one location and list rights on the other.
                if (!await ReportingAuthorizationCheckerHelper.CanListReportsAsync(authorizationChecker, report.ParentId))
                {
                    return Forbid();
                }

                // The clone is attributed to the current user, and the new report's reference is
                // returned.
                var reference = await reportConfigurationService.CloneAsync(reportId, identityService.CurrentUserId, cancellationToken);
                return this.OkTyped(reference);
            }
            catch (HierarchyNotFoundException)
            {
                return NotFound($"Hierarchy {hierarchyName} not found");
            }
            catch (ReportNotFoundException)
            {
                return NotFound($"Report with id {reportId} not found");
            }
        }

        [ProducesResponseType(StatusCodes.Status403Forbidden)]
        [ProducesResponseType(StatusCodes.Status200OK)]
        [HttpPost]
        public async Task<ActionResult<ReportReference>> SaveReportAsync([FromBody] ReportCreationRequest request, CancellationToken cancellationToken)
        {
            // Only the ParentId in the request body is checked; the service receives the request
            // and the current user id, and the returned ReportReference is converted to a 200
            // result.
            if (!await ReportingAuthorizationCheckerHelper.CanEditReportsAsync(authorizationChecker, request.ParentId))
            {
                return Forbid();
            }

            return await reportConfigurationService.SaveAsync(request, identityService.CurrentUserId, cancellationToken);
        }

        [ProducesResponseType(StatusCodes.Status200OK)]
        [ProducesResponseType(StatusCodes.Status403Forbidden)]
        [ProducesResponseType(typeof(string), StatusCodes.Status404NotFound)]
        [HttpPut("{reportId:guid}")]
        public async Task<ActionResult<ReportReference>> UpdateReportAsync(Guid reportId, [FromBody] ReportCreationRequest request, CancellationToken cancellationToken)
        {
            try
            {
                // The new parent named in the body must be editable before the stored report is
                // looked up.
                if (!await ReportingAuthorizationCheckerHelper.CanEditReportsAsync(authorizationChecker, request.ParentId))
                {
                    return Forbid();
                }

                // Looked up in the workspace hierarchy, whose definition is cast to the string
                // name the service expects.
                var report = await reportConfigurationService.GetAsync((string)DefaultHierarchyDefinitions.WorkspaceHierarchy, reportId, ReportQueryExpandType.None, cancellationToken);

                // The stored report's current parent must be editable too, so moving a report
                // between parents needs edit rights on both.
                if (!await ReportingAuthorizationCheckerHelper.CanEditReportsAsync(authorizationChecker, report.ParentId))
                {
                    return Forbid();
                }

                return await reportConfigurationService.UpdateAsync(reportId, request, identityService.CurrentUserId, cancellationToken);
            }
            catch (ReportNotFoundException)
            {
                return NotFound($"Report with id {reportId} not found");
            }
        }

        /// <summary>
        /// Permission comes from the Grant attribute rather than the helper, because a template id
        /// carries no parent to check against.
        /// </summary>
        [Grant(nameof(WorkspaceGrants.EditReports))]
        [ProducesResponseType(StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(string), StatusCodes.Status404NotFound)]
        [Produces(typeof(FileStreamResult))]
        [HttpGet("download/{templateId:guid}")]
        public async Task<ActionResult> DownloadFileAsync(Guid templateId, CancellationToken cancellationToken)
        {
            try
            {
                var templateFile = await reportConfigurationService.DownloadTemplateFileAsync(templateId, cancellationToken);
                // The byte content is wrapped in a stream at position 0 so the file result streams
                // it from the start.
                var memStream = new MemoryStream(templateFile.Content) { Position = 0 };
                // The content type is derived from the file name through GetContentType, and the
                // same name is offered to the client as the download name.
                return File(memStream, templateFile.FileName.GetContentType(), templateFile.FileName);
            }
            catch (ReportTemplateNotFoundException)
            {
                return NotFound($"Template with id {templateId} not found");
            }
        }

        #region Subscriptions

        [ProducesResponseType(StatusCodes.Status403Forbidden)]
        [ProducesResponseType(StatusCodes.Status200OK)]
        [HttpGet("{reportId}/subscriptions")]
        public async Task<ActionResult<IReadOnlyCollection<ReportSubscription>>> ListSubscriptionsAsync(Guid reportId, [FromQuery] string subscriber, CancellationToken cancellationToken)
        {
            // Generate rights on the report's parent are the base requirement for viewing
            // subscriptions.
            var report = await reportConfigurationService.GetAsync((string)DefaultHierarchyDefinitions.WorkspaceHierarchy, reportId, ReportQueryExpandType.None, cancellationToken);

            if (!await ReportingAuthorizationCheckerHelper.CanGenerateReportsAsync(authorizationChecker, report.ParentId))
            {
                return Forbid();
            }

            // Viewing another subscriber's entries also needs edit rights. A missing subscriber is
            // compared the same way, so it needs edit rights unless the current user id is also
            // null.
            if (subscriber != identityService.CurrentUserId && !await ReportingAuthorizationCheckerHelper.CanEditReportsAsync(authorizationChecker, report.ParentId))
            {
                return Forbid();
            }

            var query = new ReportSubscriptionsQuery
            {
                ReportId = reportId,
                Subscriber = subscriber,
            };

            var subscriptions = await reportSubscriptionService.ListAsync(query, cancellationToken);
            return this.OkTyped(subscriptions);
        }

        [ProducesResponseType(StatusCodes.Status403Forbidden)]
        [ProducesResponseType(StatusCodes.Status200OK)]
        [HttpPost("{reportId}/subscriptions")]
        public async Task<ActionResult<ReportSubscription>> CreateSubscriptionAsync(Guid reportId, [FromBody] ReportSubscriptionCreationRequest request, CancellationToken cancellationToken)
        {
            // The route id and the body id must agree; otherwise a validation problem is returned
            // before any lookup.
            if (reportId != request.ReportId)
            {
                // The entry is keyed by ReportId so that the validation response points at that
                // body field.
                ModelState.AddModelError("ReportId", "Report identifier not matching route identifier.");
                return ValidationProblem();
            }

            var report = await reportConfigurationService.GetAsync((string)DefaultHierarchyDefinitions.WorkspaceHierarchy, reportId, ReportQueryExpandType.None, cancellationToken);

            if (!await ReportingAuthorizationCheckerHelper.CanGenerateReportsAsync(authorizationChecker, report.ParentId))
            {
                return Forbid();
            }

            // Only the subscriber can add/delete subscriptions for himself
            if (request.Subscriber != identityService.CurrentUserId)
            {
                return Forbid();
            }

            var subscription = await reportSubscriptionService.CreateAsync(request, cancellationToken);

            // The audit entry is written only after creation succeeds, and it records the
            // subscriber and the report name.
            await auditService.LogForCurrentUserAsync(
                ReportAuditLogDefinitions.ReportSubscribed,
                request.Subscriber,
                report.Name);

            return subscription;
        }

        [ProducesResponseType(StatusCodes.Status403Forbidden)]
        [ProducesResponseType(StatusCodes.Status200OK)]
        [HttpDelete("{reportId}/subscriptions/{subscriptionId}")]
        public async Task<ActionResult<bool>> DeleteSubscriptionAsync(Guid reportId, Guid subscriptionId, CancellationToken cancellationToken)
        {
            // The route reportId serves only to find the parent for the generate-rights check; the
            // subscription itself is looked up by its own id below.
            var report = await reportConfigurationService.GetAsync((string)DefaultHierarchyDefinitions.WorkspaceHierarchy, reportId, ReportQueryExpandType.None, cancellationToken);

            if (!await ReportingAuthorizationCheckerHelper.CanGenerateReportsAsync(authorizationChecker, report.ParentId))
            {
                return Forbid();
            }

            // Only the subscriber can delete the subscription
            var subscriptions = await reportSubscriptionService.ListAsync(new ReportSubscriptionsQuery{ SubscriptionId = subscriptionId }, cancellationToken);
            // SingleOrDefault returns null when nothing matches and throws if the query returns
            // more than one entry.
            var subscription = subscriptions.SingleOrDefault();
            if (subscription == null)
            {
                // An unknown subscription gives 200 with false rather than 404.
                return false;
            }

            // Only the subscriber can remove a subscription; edit rights on the report do not
            // override this.
            if (subscription.Subscriber != identityService.CurrentUserId)
            {
                return Forbid();
            }

            var deleted = await reportSubscriptionService.DeleteAsync(subscriptionId, cancellationToken);

            // The unsubscribe is audited only when the service reports that something was deleted,
            // and that flag is also the response body.
            if (deleted)
            {
                await auditService.LogForCurrentUserAsync(
                    ReportAuditLogDefinitions.ReportUnsubscribed,
                    subscription.Subscriber,
                    report.Name);
            }

            return deleted;
        }
        #endregion
    }
}
