/*
 * Manages user reports in the reporting database: lookup with an optional template, paged listing
 * under a node or its subtree, history, delete, clone, create and update. Create, clone and update
 * all go through StoreAsync, which writes a history entry and upserts the report in one save.
 * Reads return untracked records that the methods change through with copies. The hierarchy
 * service resolves hierarchy names and supplies node ids and paths.
 */
using Microsoft.EntityFrameworkCore;
using RallavikSystems.Em2s.Runtime;
using FendaVia.Em2s.Hierarchies;
using Lordetro.Em2s.Application.Hierarchy;
using Lordetro.Em2s.Application.Reporting.Repository.Sql;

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

public class ReportService(ReportingDbContext db, IHierarchyService hierarchyService, ITimeService timeService) : IReportService
{
    public async Task<Report> GetAsync(string hierarchyName, Guid reportId, ReportQueryExpandType queryExpand, CancellationToken cancellationToken = default)
    {
        // The definition's result is unused, and the report is found by id alone, whichever node
        // it sits under.
        hierarchyService.GetDefinition(new HierarchyName(hierarchyName));
        return await ExpandAsync(await FindAsync(reportId, cancellationToken), queryExpand, cancellationToken);
    }

    public async Task<ChangeParentReportResult> GetByChangingParentAsync(string hierarchyName, Guid newParentId, Guid reportId, CancellationToken cancellationToken = default)
    {
        // Only builds the new parent's path and returns the report as stored; ParentId is neither
        // changed nor saved here.
        var path = hierarchyService.ConstructPathFromHierarchy(new HierarchyName(hierarchyName), newParentId);
        return new ChangeParentReportResult(await FindAsync(reportId, cancellationToken), path);
    }

    /// <summary>
    /// A null bound leaves that side open and both bounds are inclusive. Paging runs over the
    /// newest-first list, so skip 20 and take 10 return the 21st to 30th newest entries.
    /// </summary>
    public async Task<ICollection<ReportHistoryEntry>> GetReportHistoryEntriesByDateDescAsync(Guid reportId, DateTime? fromDate, DateTime? toDate, int skip, int take, CancellationToken cancellationToken = default) =>
        await db.ReportHistoryEntries
            .Where(e => e.ReportId == reportId && (fromDate == null || e.Date >= fromDate) && (toDate == null || e.Date <= toDate))
            .OrderByDescending(e => e.Date).Skip(skip).Take(take).ToListAsync(cancellationToken);

    public async Task<ReportsChunk> ListReport(string hierarchyName, Guid parentId, int skip, int take, ReportQueryRecursionOption recursionOption, ReportQueryExpandType queryExpand, ReportQueryFilter queryFilter, CancellationToken cancellationToken = default)
    {
        var hierarchy = hierarchyService.GetDefinition(new HierarchyName(hierarchyName));
        // Children matches only reports placed directly on parentId, while Descendants matches
        // every id GetSubtree returns for it.
        var parentIds = recursionOption == ReportQueryRecursionOption.Descendants ? hierarchyService.GetSubtree(hierarchy, parentId).Select(n => n.Id).ToList() : [parentId];
        // Both sides are lowered, so the filter ignores case: a filter of "Pump" finds a report
        // named "Main pump 2".
        var name = queryFilter.Name?.ToLower();
        // A null TypeId skips the type condition.
        var query = db.Reports.Where(r => parentIds.Contains(r.ParentId)
            && (name == null || r.Name.ToLower().Contains(name))
            && (queryFilter.TypeId == null || r.TypeId == queryFilter.TypeId));

        var items = new List<Report>();
        // Sorted by name before skip and take; reports sharing a name have no further order
        // between pages.
        foreach (var report in await query.OrderBy(r => r.Name).Skip(skip).Take(take).ToListAsync(cancellationToken))
        {
            // With the Template expand, each report on the page costs one more query for its
            // attachment.
            items.Add(await ExpandAsync(report, queryExpand, cancellationToken));
        }

        // The count covers every match of the filter, not just this page, and runs as a second
        // query after the page is read.
        return new ReportsChunk(items, await query.CountAsync(cancellationToken));
    }

    // The report's template file is left an orphan, for the purge task.
    public async Task DeleteAsync(Guid reportId, CancellationToken cancellationToken = default)
    {
        // Dependent rows go first, each deleted by its own statement in the database; an unknown
        // id removes nothing and raises no error.
        await db.ReportHistoryEntries.Where(e => e.ReportId == reportId).ExecuteDeleteAsync(cancellationToken);
        await db.ReportSubscriptions.Where(s => s.ReportId == reportId).ExecuteDeleteAsync(cancellationToken);
        await db.ReportLogs.Where(l => l.ReportId == reportId).ExecuteDeleteAsync(cancellationToken);
        await db.Reports.Where(r => r.Id == reportId).ExecuteDeleteAsync(cancellationToken);
    }

    public async Task<ReportReference> CloneAsync(Guid reportId, string? userId, CancellationToken cancellationToken = default)
    {
        var report = await FindAsync(reportId, cancellationToken);
        // The copy keeps name, parent, type and TemplateId, so both reports share one attachment;
        // it gets fresh creation stamps and its own Created history entry.
        return await StoreAsync(report with { Id = Guid.NewGuid(), CreatedBy = userId, CreatedAt = timeService.GetCurrentUtcTime(), ModifiedBy = null, ModifiedAt = null }, "Created", userId, cancellationToken);
    }

    /// <summary>
    /// Starts from a new Report holding the id and creation stamps, then With fills in the request
    /// fields; Modified stamps stay null.
    /// </summary>
    public Task<ReportReference> SaveAsync(ReportCreationRequest request, string? userId, CancellationToken cancellationToken = default) =>
        StoreAsync(new Report { Id = Guid.NewGuid(), CreatedBy = userId, CreatedAt = timeService.GetCurrentUtcTime() }.With(request), "Created", userId, cancellationToken);

    public async Task<ReportReference> UpdateAsync(Guid reportId, ReportCreationRequest request, string? userId, CancellationToken cancellationToken = default)
    {
        var report = await FindAsync(reportId, cancellationToken);
        // The creation stamps are kept from the stored row; With applies the request, then the
        // Modified stamps are set.
        return await StoreAsync(report.With(request) with { ModifiedBy = userId, ModifiedAt = timeService.GetCurrentUtcTime() }, "Updated", userId, cancellationToken);
    }

    /// <summary>
    /// Reads the attachment table directly and throws ReportTemplateNotFoundException for an
    /// unknown id.
    /// </summary>
    public async Task<ReportTemplateAttachment> DownloadTemplateFileAsync(Guid templateId, CancellationToken cancellationToken = default) =>
        await db.ReportTemplateAttachments.FirstOrDefaultAsync(a => a.Id == templateId, cancellationToken)
        ?? throw new ReportTemplateNotFoundException(templateId);

    /// <summary>
    /// Shared by the lookup, parent change, clone and update paths; an unknown id throws
    /// ReportNotFoundException.
    /// </summary>
    private async Task<Report> FindAsync(Guid reportId, CancellationToken cancellationToken) =>
        await db.Reports.FirstOrDefaultAsync(r => r.Id == reportId, cancellationToken) ?? throw new ReportNotFoundException(reportId);

    /// <summary>
    /// A missing attachment leaves Template null rather than throwing.
    /// </summary>
    private async Task<Report> ExpandAsync(Report report, ReportQueryExpandType queryExpand, CancellationToken cancellationToken) =>
        queryExpand == ReportQueryExpandType.Template
            ? report with { Template = await db.ReportTemplateAttachments.FirstOrDefaultAsync(a => a.Id == report.TemplateId, cancellationToken) }
            : report;

    // Inserts or replaces the report and writes its history entry with the user and time of the change.
    private async Task<ReportReference> StoreAsync(Report report, string action, string? userId, CancellationToken cancellationToken)
    {
        // Added first but written by the same SaveChanges inside UpsertAsync, so the report and
        // its history entry are saved together or not at all.
        var entry = new ReportHistoryEntry(Guid.NewGuid(), report.Id, timeService.GetCurrentUtcTime(), userId, action);
        db.Add(entry);
        await db.UpsertAsync(report, report.Id, cancellationToken);
        return new ReportReference(report.Id);
    }
}
