using RallavikSystems.Em2s.Execution;

namespace Lordetro.Em2s.Application.Reporting.User;

public interface IReportPublisher
{
    Task PublishAsync(ITaskProgress progress, CancellationToken cancellationToken = default);
}
