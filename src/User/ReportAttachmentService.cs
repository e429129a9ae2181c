/*
 * Stores uploaded template files in the reporting database and reads, deletes and purges them.
 * Files arrive as base64 text and are kept as bytes with their name and creation time. Looking up
 * or deleting a missing id throws ReportTemplateAttachmentNotFoundException. The purge removes
 * files created strictly before the cutoff that no report or library entry references, in one
 * delete statement with nothing loaded into memory.
 */
using Microsoft.EntityFrameworkCore;
using RallavikSystems.Em2s.Runtime;
using Lordetro.Em2s.Application.Reporting.Repository.Sql;

namespace Lordetro.Em2s.Application.Reporting.User;

public interface IReportAttachmentService
{
    Task<ReportTemplateReference> SaveAsync(string fileName, string content, CancellationToken cancellationToken = default);

    Task<ReportTemplateAttachment> GetAsync(Guid attachmentId, CancellationToken cancellationToken = default);

    Task DeleteAsync(Guid attachmentId, CancellationToken cancellationToken = default);

    Task<ReportTemplateAttachment> DownloadFileAsync(Guid attachmentId, CancellationToken cancellationToken = default);

    Task<int> PurgeAsync(DateTime cutoff, CancellationToken cancellationToken = default);
}

public class ReportAttachmentService(ReportingDbContext db, ITimeService timeService) : IReportAttachmentService
{
    public async Task<ReportTemplateReference> SaveAsync(string fileName, string content, CancellationToken cancellationToken = default)
    {
        // Convert.FromBase64String throws FormatException on text that is not valid base64, before
        // anything is added.
        var attachment = new ReportTemplateAttachment(Guid.NewGuid(), fileName, Convert.FromBase64String(content), timeService.GetCurrentUtcTime());
        db.Add(attachment);
        await db.SaveChangesAsync(cancellationToken);
        // The returned reference carries only the new id and file name, not the content.
        return new ReportTemplateReference(attachment.Id, attachment.FileName);
    }

    public async Task<ReportTemplateAttachment> GetAsync(Guid attachmentId, CancellationToken cancellationToken = default) =>
        await db.ReportTemplateAttachments.FirstOrDefaultAsync(a => a.Id == attachmentId, cancellationToken)
        ?? throw new ReportTemplateAttachmentNotFoundException(attachmentId);

    public async Task DeleteAsync(Guid attachmentId, CancellationToken cancellationToken = default)
    {
        // The delete runs in the database and reports zero rows for an unknown id, which becomes
        // the not-found error.
        if (await db.ReportTemplateAttachments.Where(a => a.Id == attachmentId).ExecuteDeleteAsync(cancellationToken) == 0)
        {
            throw new ReportTemplateAttachmentNotFoundException(attachmentId);
        }
    }

    /// <summary>
    /// The same lookup as GetAsync, so the content comes back with the record.
    /// </summary>
    public Task<ReportTemplateAttachment> DownloadFileAsync(Guid attachmentId, CancellationToken cancellationToken = default) =>
        GetAsync(attachmentId, cancellationToken);

    // Deletes the files created before the cutoff that no report and no library template uses.
    public Task<int> PurgeAsync(DateTime cutoff, CancellationToken cancellationToken = default) =>
        db.ReportTemplateAttachments
            .Where(a => a.CreatedAt < cutoff && !db.Reports.Any(r => r.TemplateId == a.Id) && !db.ReportTemplateLibraries.Any(l => l.TemplateId == a.Id))
            .ExecuteDeleteAsync(cancellationToken);
}
