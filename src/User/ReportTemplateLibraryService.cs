namespace Lordetro.Em2s.Application.Reporting.User;

public interface IReportTemplateLibraryService
{
    Task<ReportTemplateLibrary> GetAsync(Guid templateId, CancellationToken cancellationToken = default);

    Task<ICollection<ReportTemplateLibrary>> GetAllAsync(CancellationToken cancellationToken = default);

    Task<ReportTemplateLibraryReference> SaveAsync(ReportTemplateLibraryCreationRequest request, CancellationToken cancellationToken = default);

    Task<ReportTemplateLibraryReference> SaveFromTemplateAsync(Guid dedicatedTemplateId, ReportTemplateLibraryCreationFromTemplateRequest request, CancellationToken cancellationToken = default);

    Task DeleteAsync(Guid templateId, CancellationToken cancellationToken = default);

    Task<ReportTemplateAttachment> GetFileAsync(Guid templateId, CancellationToken cancellationToken = default);
}
