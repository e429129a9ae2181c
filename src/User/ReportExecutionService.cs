namespace Lordetro.Em2s.Application.Reporting.User;

public interface IReportExecutionService
{
    Task<ReportFile> RenderAsync(string hierarchyName, Guid reportId, string fileExtension, DateTime date, string? dataFilterId, CancellationToken cancellationToken = default);

    Task<ReportFile> RenderLatestAsync(string hierarchyName, Guid reportId, string fileExtension, string? dataFilterId, CancellationToken cancellationToken = default);
}
