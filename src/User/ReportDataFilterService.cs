/*
 * Lists the data filters a user can pick when rendering a report. The report is looked up in the
 * named hierarchy, and each child of its parent node becomes a filter. The filter's id is the node
 * id as text and its name is the node name.
 */
using System.Collections.ObjectModel;
using FendaVia.Em2s.Hierarchies;
using Lordetro.Em2s.Application.Hierarchy;

namespace Lordetro.Em2s.Application.Reporting.User;

public interface IReportDataFilterService
{
    Task<ReadOnlyCollection<IReportDataFilter>> GetReportDataFilters(string hierarchyName, Guid reportId, CancellationToken cancellationToken = default);
}

// A report's data filters are the child nodes of its parent.
public class ReportDataFilterService(IReportService reportService, IHierarchyService hierarchyService) : IReportDataFilterService
{
    public async Task<ReadOnlyCollection<IReportDataFilter>> GetReportDataFilters(string hierarchyName, Guid reportId, CancellationToken cancellationToken = default)
    {
        // Throws ReportNotFoundException from ReportService for an unknown report id.
        var report = await reportService.GetAsync(hierarchyName, reportId, ReportQueryExpandType.None, cancellationToken);
        var hierarchy = hierarchyService.GetDefinition(new HierarchyName(hierarchyName));
        // Guid.ToString gives the lowercase hyphenated form, which is the text a filter id must
        // match when rendering.
        return hierarchyService.GetChildren(hierarchy, report.ParentId).Select(n => (IReportDataFilter)new ReportDataFilter(n.Id.ToString(), n.Name)).ToList().AsReadOnly();
    }
}
