/*
 * Manages library report templates. Each library entry holds a name, an optional category and the
 * id of a stored template attachment. Entries can be read, listed sorted by name, or upserted from
 * a request. They can also be built by copying an existing attachment, and GetFileAsync follows an
 * entry to its attachment. A missing entry or a missing attachment raises
 * ReportTemplateNotFoundException. Copied files get their creation time from the injected time
 * service.
 */
using Microsoft.EntityFrameworkCore;
using RallavikSystems.Em2s.Runtime;
using Lordetro.Em2s.Application.Reporting.Repository.Sql;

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

public class ReportTemplateLibraryService(ReportingDbContext db, ITimeService timeService) : IReportTemplateLibraryService
{
    /// <summary>
    /// A null from FirstOrDefaultAsync becomes ReportTemplateNotFoundException, so callers never
    /// see null.
    /// </summary>
    public async Task<ReportTemplateLibrary> GetAsync(Guid templateId, CancellationToken cancellationToken = default) =>
        await db.ReportTemplateLibraries.FirstOrDefaultAsync(t => t.Id == templateId, cancellationToken)
        ?? throw new ReportTemplateNotFoundException(templateId);

    public async Task<ICollection<ReportTemplateLibrary>> GetAllAsync(CancellationToken cancellationToken = default) =>
        await db.ReportTemplateLibraries.OrderBy(t => t.Name).ToListAsync(cancellationToken);

    public async Task<ReportTemplateLibraryReference> SaveAsync(ReportTemplateLibraryCreationRequest request, CancellationToken cancellationToken = default)
    {
        // A missing Id gets a new Guid. TemplateId is stored as given and is not checked against
        // the attachments here.
        var template = new ReportTemplateLibrary(request.Id ?? Guid.NewGuid(), request.Name, request.CategoryId, request.TemplateId);
        await db.UpsertAsync(template, template.Id, cancellationToken);
        return new ReportTemplateLibraryReference(template.Id);
    }

    // Copies the template file with that id into a new library template.
    public async Task<ReportTemplateLibraryReference> SaveFromTemplateAsync(Guid dedicatedTemplateId, ReportTemplateLibraryCreationFromTemplateRequest request, CancellationToken cancellationToken = default)
    {
        // The id names an attachment row, not a library entry. An unknown id throws
        // ReportTemplateNotFoundException carrying that id.
        var file = await db.ReportTemplateAttachments.FirstOrDefaultAsync(a => a.Id == dedicatedTemplateId, cancellationToken)
            ?? throw new ReportTemplateNotFoundException(dedicatedTemplateId);
        // The with-expression makes a shallow copy of the record with a new Id and CreatedAt.
        // FileName is kept, and the Content array reference is shared with the source record, not
        // cloned.
        var copy = file with { Id = Guid.NewGuid(), CreatedAt = timeService.GetCurrentUtcTime() };
        // The new entry points at the copy's id, so it has its own attachment row apart from the
        // source.
        var template = new ReportTemplateLibrary(Guid.NewGuid(), request.Name, request.CategoryId, copy.Id);
        // Both rows are tracked and written by the single SaveChangesAsync below. They are stored
        // together in one save, or neither is.
        db.AddRange(copy, template);
        await db.SaveChangesAsync(cancellationToken);
        return new ReportTemplateLibraryReference(template.Id);
    }

    public async Task DeleteAsync(Guid templateId, CancellationToken cancellationToken = default)
    {
        // Bulk delete of the library row only; the attachment it points at is left in place. Zero
        // affected rows means the id was unknown, which throws instead of returning quietly.
        if (await db.ReportTemplateLibraries.Where(t => t.Id == templateId).ExecuteDeleteAsync(cancellationToken) == 0)
        {
            throw new ReportTemplateNotFoundException(templateId);
        }
    }

    public async Task<ReportTemplateAttachment> GetFileAsync(Guid templateId, CancellationToken cancellationToken = default)
    {
        // Throws ReportTemplateNotFoundException first if the library entry itself does not exist.
        var template = await GetAsync(templateId, cancellationToken);
        // An entry whose attachment row is missing also throws ReportTemplateNotFoundException. It
        // carries the entry's id, not the attachment's.
        return await db.ReportTemplateAttachments.FirstOrDefaultAsync(a => a.Id == template.TemplateId, cancellationToken)
            ?? throw new ReportTemplateNotFoundException(templateId);
    }
}
