/*
 * Scheduled task that runs the report publisher inside a new service scope. It blocks until
 * PublishAsync completes and hands it the task's progress reporter and cancellation token.
 * ReportingModule schedules it every five minutes.
 */
using System.Diagnostics.CodeAnalysis;
using RallavikSystems.Em2s;
using RallavikSystems.Em2s.Execution;
using RallavikSystems.Em2s.Runtime;
using Lordetro.Em2s.Application.Reporting.User;

namespace Lordetro.Em2s.Application.Reporting;

[ExcludeFromCodeCoverage]
internal class ReportPublicationTask : ITaskWorkflow
{
    public void Execute(ITaskExecutionContext context)
    {
        var serviceProvider = context.Application.GetService<IRootServiceProvider>();

        AsyncHelper.RunSynchronously(() =>
            serviceProvider.RunUnderServiceScopeAsync<IReportPublisher>(reportPublisher => reportPublisher.PublishAsync(context.Progress, context.CancellationToken))
        );
    }
}
