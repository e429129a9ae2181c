/*
 * Scheduled task that deletes report attachment files older than a configured retention period. It
 * gets the root service provider, the report options and a logger from the task context. Inside
 * one service scope it computes a cutoff time, runs the purge to completion, reports progress and
 * logs how many files were deleted. ReportingModule schedules it daily at low priority.
 */
using System.Diagnostics.CodeAnalysis;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using RallavikSystems.Em2s;
using RallavikSystems.Em2s.Execution;
using RallavikSystems.Em2s.Runtime;
using Lordetro.Em2s.Application.Reporting.User;

namespace Lordetro.Em2s.Application.Reporting;

[ExcludeFromCodeCoverage]
internal class ReportOrphanAttachmentFilePurgeTask : ITaskWorkflow
{
    public void Execute(ITaskExecutionContext context)
    {
        var serviceProvider = context.GetService<IRootServiceProvider>();
        var options = context.GetService<IOptions<ReportOptions>>();
        var logger = context.GetService<ILogger<ReportOrphanAttachmentFilePurgeTask>>();

        serviceProvider.RunUnderServiceScope<IReportAttachmentService, ITimeService>((attachmentService, timeService) =>
        {
            var attachmentRetentionDuration = options.Value.User.AttachmentRetentionDuration;
            // Cutoff is the current UTC time minus the retention period. For example, with a 7-day
            // retention at 12:00 UTC, the cutoff is 12:00 UTC seven days earlier.
            var retentionTime = timeService.GetCurrentUtcTime() - attachmentRetentionDuration;

            // Execute is synchronous, so the async purge is blocked on here. The task's
            // cancellation token is passed through, and the returned count feeds the log line
            // below.
            var deleteFilesCount = AsyncHelper.RunSynchronously(() => attachmentService.PurgeAsync(retentionTime, context.CancellationToken));

            // Report progress
            context.Progress.Report(1, 1);
            // TotalDays can be fractional, so a 12-hour retention is logged as 0.5 day(s).
            logger.LogInformation(
                "{DeleteFilesCount} orphan report templates have been deleted with a retention period of {RetentionPeriodDuration} day(s)",
                deleteFilesCount,
                attachmentRetentionDuration.TotalDays
            );
        });
    }
}
