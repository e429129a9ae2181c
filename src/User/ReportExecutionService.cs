/*
 * Renders a user report to docx. The report and its template come from ReportService and the
 * period from the report's type. The filter name comes either from the report's parent node or
 * from the matching data filter. These become the members of a single source named Report that the
 * template filler reads, and each successful render adds a log row.
 */
using RallavikSystems.Em2s.Runtime;
using FendaVia.Em2s.Hierarchies;
using Lordetro.Em2s.Application.Hierarchy;
using Lordetro.Em2s.Application.Reporting.Repository.Sql;

namespace Lordetro.Em2s.Application.Reporting.User;

public interface IReportExecutionService
{
    Task<ReportFile> RenderAsync(string hierarchyName, Guid reportId, string fileExtension, DateTime date, string? dataFilterId, CancellationToken cancellationToken = default);

    Task<ReportFile> RenderLatestAsync(string hierarchyName, Guid reportId, string fileExtension, string? dataFilterId, CancellationToken cancellationToken = default);
}

public class ReportExecutionService(IReportService reportService, IReportDataFilterService dataFilterService, IHierarchyService hierarchyService, ReportingDbContext db, ITimeService timeService) : IReportExecutionService
{
    // Fills the report's template for the period of its type that holds the date, and logs the render.
    public async Task<ReportFile> RenderAsync(string hierarchyName, Guid reportId, string fileExtension, DateTime date, string? dataFilterId, CancellationToken cancellationToken = default)
    {
        // Checked first, so an unsupported extension fails before any lookup; "DOCX" passes
        // because case is ignored.
        if (!string.Equals(fileExtension, "docx", StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException($"A report renders to docx only, not {fileExtension}", nameof(fileExtension));
        }

        var report = await reportService.GetAsync(hierarchyName, reportId, ReportQueryExpandType.Template, cancellationToken);
        var name = new HierarchyName(hierarchyName);
        // With no filter id, the filter name is the parent node's own name. Otherwise the id must
        // equal one of the parent's children's id text exactly, else ArgumentException is thrown;
        // an uppercase Guid string therefore does not match.
        var filter = string.IsNullOrEmpty(dataFilterId)
            ? hierarchyService.GetNode(hierarchyService.GetDefinition(name), report.ParentId).Node.Name
            : (await dataFilterService.GetReportDataFilters(hierarchyName, reportId, cancellationToken)).FirstOrDefault(f => f.Id == dataFilterId)?.Name
              ?? throw new ArgumentException($"Data filter {dataFilterId} is not one of report {reportId}", nameof(dataFilterId));
        var type = ReportType.FromId(report.TypeId);
        var (start, end) = type.GetPeriod(date);
        // Templates read these as <<[Report.Name]>>, <<[Report.Type]>>, <<[Report.Path]>>,
        // <<[Report.Filter]>>, <<[Report.PeriodStart]>> and <<[Report.PeriodEnd]>>.
        var source = new { report.Name, Type = type.Name, Path = hierarchyService.ConstructPathFromHierarchy(name, report.ParentId), Filter = filter, PeriodStart = start, PeriodEnd = end };

        // Requires the template attachment to exist, since ExpandAsync leaves Template null when
        // the row is missing.
        var file = new ReportFile($"{report.Name} {start:yyyy-MM-dd}.docx", DocxTemplateFiller.Fill(report.Template!.Content, new Dictionary<string, object> { ["Report"] = source }));
        // The log row is added only after the file is built, so a failed fill logs nothing.
        db.Add(new ReportLog(Guid.NewGuid(), reportId, timeService.GetCurrentUtcTime(), $"Rendered {file.FileName} for {filter}"));
        await db.SaveChangesAsync(cancellationToken);
        return file;
    }

    /// <summary>
    /// The current UTC time is the date, so the period rendered is the one of the report's type
    /// that holds now.
    /// </summary>
    public Task<ReportFile> RenderLatestAsync(string hierarchyName, Guid reportId, string fileExtension, string? dataFilterId, CancellationToken cancellationToken = default) =>
        RenderAsync(hierarchyName, reportId, fileExtension, timeService.GetCurrentUtcTime(), dataFilterId, cancellationToken);
}
