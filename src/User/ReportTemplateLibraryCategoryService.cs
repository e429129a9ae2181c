namespace Lordetro.Em2s.Application.Reporting.User;

public interface IReportTemplateLibraryCategoryService
{
    Task<ReportTemplateLibraryCategory> GetAsync(Guid categoryId, CancellationToken cancellationToken = default);

    Task<ICollection<ReportTemplateLibraryCategory>> GetAllAsync(CancellationToken cancellationToken = default);

    Task<ReportTemplateCategoryReference> SaveAsync(ReportTemplateLibraryCategoryCreationRequest request, CancellationToken cancellationToken = default);

    Task DeleteAsync(Guid categoryId, CancellationToken cancellationToken = default);
}
