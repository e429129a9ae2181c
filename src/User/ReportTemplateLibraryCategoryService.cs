/*
 * Reads, upserts and deletes template library categories in the reporting database. Lookup by id
 * throws ReportTemplateCategoryNotFoundException when the row is absent. Deletion reuses that
 * lookup as its existence check, then detaches the category from its templates before removing the
 * category row.
 */
using Microsoft.EntityFrameworkCore;
using Lordetro.Em2s.Application.Reporting.Repository.Sql;

namespace Lordetro.Em2s.Application.Reporting.User;

public interface IReportTemplateLibraryCategoryService
{
    Task<ReportTemplateLibraryCategory> GetAsync(Guid categoryId, CancellationToken cancellationToken = default);

    Task<ICollection<ReportTemplateLibraryCategory>> GetAllAsync(CancellationToken cancellationToken = default);

    Task<ReportTemplateCategoryReference> SaveAsync(ReportTemplateLibraryCategoryCreationRequest request, CancellationToken cancellationToken = default);

    Task DeleteAsync(Guid categoryId, CancellationToken cancellationToken = default);
}

public class ReportTemplateLibraryCategoryService(ReportingDbContext db) : IReportTemplateLibraryCategoryService
{
    /// <summary>
    /// FirstOrDefaultAsync gives null for an unknown id, and ?? turns that into the not-found
    /// exception, so this never returns null.
    /// </summary>
    public async Task<ReportTemplateLibraryCategory> GetAsync(Guid categoryId, CancellationToken cancellationToken = default) =>
        await db.ReportTemplateLibraryCategories.FirstOrDefaultAsync(c => c.Id == categoryId, cancellationToken)
        ?? throw new ReportTemplateCategoryNotFoundException(categoryId);

    /// <summary>
    /// Categories come back sorted by name.
    /// </summary>
    public async Task<ICollection<ReportTemplateLibraryCategory>> GetAllAsync(CancellationToken cancellationToken = default) =>
        await db.ReportTemplateLibraryCategories.OrderBy(c => c.Name).ToListAsync(cancellationToken);

    public async Task<ReportTemplateCategoryReference> SaveAsync(ReportTemplateLibraryCategoryCreationRequest request, CancellationToken cancellationToken = default)
    {
        // A request without an Id gets a fresh Guid. A request with an Id keeps it, and that id is
        // the key handed to UpsertAsync.
        var category = new ReportTemplateLibraryCategory(request.Id ?? Guid.NewGuid(), request.Name);
        await db.UpsertAsync(category, category.Id, cancellationToken);
        return new ReportTemplateCategoryReference(category.Id);
    }

    // The category's templates stay, without a category.
    public async Task DeleteAsync(Guid categoryId, CancellationToken cancellationToken = default)
    {
        // The result is discarded. The call only throws for an unknown id, so the two writes below
        // run only for an existing category.
        await GetAsync(categoryId, cancellationToken);
        // Bulk UPDATE in the database. The cast to Guid? lets SetProperty assign null to the
        // nullable CategoryId.
        await db.ReportTemplateLibraries.Where(t => t.CategoryId == categoryId).ExecuteUpdateAsync(s => s.SetProperty(t => t.CategoryId, (Guid?)null), cancellationToken);
        // This runs after the templates are detached, so no template is left holding the removed
        // category's id.
        await db.ReportTemplateLibraryCategories.Where(c => c.Id == categoryId).ExecuteDeleteAsync(cancellationToken);
    }
}
