namespace Lordetro.Em2s.Application.Reporting.User;

public interface IReportLogService
{
    Task<ICollection<ReportLog>> GetLogsAsync(Guid reportId, CancellationToken cancellationToken = default);

    Task RemoveOldLogEntries(CancellationToken cancellationToken = default);
}
