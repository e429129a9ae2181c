/*
 * Reads and prunes the log of user report renders and publications. A report's logs come back
 * newest first. Entries older than the configured log retention span, measured back from the
 * current UTC time, are deleted in one database statement.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using RallavikSystems.Em2s.Runtime;
using Lordetro.Em2s.Application.Reporting.Repository.Sql;

namespace Lordetro.Em2s.Application.Reporting.User;

public interface IReportLogService
{
    Task<ICollection<ReportLog>> GetLogsAsync(Guid reportId, CancellationToken cancellationToken = default);

    Task RemoveOldLogEntries(CancellationToken cancellationToken = default);
}

public class ReportLogService(ReportingDbContext db, IOptions<ReportOptions> options, ITimeService timeService) : IReportLogService
{
    public async Task<ICollection<ReportLog>> GetLogsAsync(Guid reportId, CancellationToken cancellationToken = default) =>
        await db.ReportLogs.Where(l => l.ReportId == reportId).OrderByDescending(l => l.Date).ToListAsync(cancellationToken);

    public Task RemoveOldLogEntries(CancellationToken cancellationToken = default)
    {
        // With the default of thirty days, a run at noon deletes every entry dated before noon
        // thirty days earlier.
        var cutoff = timeService.GetCurrentUtcTime() - options.Value.User.LogRetentionDuration;
        return db.ReportLogs.Where(l => l.Date < cutoff).ExecuteDeleteAsync(cancellationToken);
    }
}
