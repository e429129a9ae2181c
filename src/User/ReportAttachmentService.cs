namespace Lordetro.Em2s.Application.Reporting.User;

public interface IReportAttachmentService
{
    Task<ReportTemplateReference> SaveAsync(string fileName, string content, CancellationToken cancellationToken = default);

    Task<ReportTemplateAttachment> GetAsync(Guid attachmentId, CancellationToken cancellationToken = default);

    Task DeleteAsync(Guid attachmentId, CancellationToken cancellationToken = default);

    Task<ReportTemplateAttachment> DownloadFileAsync(Guid attachmentId, CancellationToken cancellationToken = default);

    Task<int> PurgeAsync(DateTime cutoff, CancellationToken cancellationToken = default);
}
