namespace Lordetro.Em2s.Application.Reporting.User;

public interface IReportService
{
    Task<Report> GetAsync(string hierarchyName, Guid reportId, ReportQueryExpandType queryExpand, CancellationToken cancellationToken = default);

    Task<ChangeParentReportResult> GetByChangingParentAsync(string hierarchyName, Guid newParentId, Guid reportId, CancellationToken cancellationToken = default);

    Task<ICollection<ReportHistoryEntry>> GetReportHistoryEntriesByDateDescAsync(Guid reportId, DateTime? fromDate, DateTime? toDate, int skip, int take, CancellationToken cancellationToken = default);

    Task<ReportsChunk> ListReport(string hierarchyName, Guid parentId, int skip, int take, ReportQueryRecursionOption recursionOption, ReportQueryExpandType queryExpand, ReportQueryFilter queryFilter, CancellationToken cancellationToken = default);

    Task DeleteAsync(Guid reportId, CancellationToken cancellationToken = default);

    Task<ReportReference> CloneAsync(Guid reportId, string? userId, CancellationToken cancellationToken = default);

    Task<ReportReference> SaveAsync(ReportCreationRequest request, string? userId, CancellationToken cancellationToken = default);

    Task<ReportReference> UpdateAsync(Guid reportId, ReportCreationRequest request, string? userId, CancellationToken cancellationToken = default);

    Task<ReportTemplateAttachment> DownloadTemplateFileAsync(Guid templateId, CancellationToken cancellationToken = default);
}
