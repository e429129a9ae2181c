/*
 * Backs dynamic reports with three services. DynamicReportService stores reports and lists those
 * visible from a node by walking up the navigation hierarchy. DynamicReportEntityProvider walks
 * down that hierarchy to offer the entity nodes a report can run for, limited to configured types.
 * DynamicReportGenerationService builds one data object per registered factory and fills the
 * report's template with them.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using FendaVia.Em2s.Hierarchies;
using FendaVia.Em2s.Metadata;
using Lordetro.Em2s.Application.Hierarchy;
using Lordetro.Em2s.Application.Reporting.Repository.Sql;

namespace Lordetro.Em2s.Application.Reporting.Dynamic;

public class DynamicReportService(ReportingDbContext db, IHierarchyService hierarchyService) : IDynamicReportService
{
    // The reports at the query's node or at one of its ancestors.
    public async Task<IReadOnlyCollection<DynamicReport>> GetAllAsync(DynamicReportQuery query, CancellationToken cancellationToken = default)
    {
        var hierarchy = hierarchyService.GetDefinition(DefaultHierarchyDefinitions.NavigationHierarchy);
        // Materialised into a list so the query below can turn Contains into a match against this
        // fixed set of ids; a report set on an ancestor thus shows for every node below it.
        var nodeIds = hierarchyService.GetAncestry(hierarchy, query.HierarchyNode.Id).Select(n => n.Id).ToList();
        return await db.DynamicReports.Where(r => nodeIds.Contains(r.HierarchyNodeId)).OrderBy(r => r.Name).ToListAsync(cancellationToken);
    }

    public Task<DynamicReport?> GetAsync(Guid id, CancellationToken cancellationToken = default) =>
        db.DynamicReports.FirstOrDefaultAsync(r => r.Id == id, cancellationToken);

    /// <summary>
    /// Whether a row with report.Id already exists decides insert or replace; no id is generated
    /// here, so the caller must set it.
    /// </summary>
    public Task<DynamicReport> UpsertAsync(DynamicReport report, CancellationToken cancellationToken = default) =>
        db.UpsertAsync(report, report.Id, cancellationToken);

    /// <summary>
    /// The delete runs in the database directly, outside the change tracker, and a count above zero
    /// means the report existed.
    /// </summary>
    public async Task<bool> DeleteAsync(Guid id, CancellationToken cancellationToken = default) =>
        await db.DynamicReports.Where(r => r.Id == id).ExecuteDeleteAsync(cancellationToken) > 0;
}

public class DynamicReportEntityProvider(IHierarchyService hierarchyService, IModelMetadata modelMetadata, IOptions<ReportOptions> options) : IDynamicReportEntityProvider
{
    /// <summary>
    /// OfType drops any null that GetTypeMetadata returns for a configured name, so such names
    /// leave no entry; an empty configuration list yields no allowed types.
    /// </summary>
    public Task<IReadOnlyCollection<TypeMetadata>> GetAllowedTypesAsync(CancellationToken cancellationToken = default) =>
        Task.FromResult<IReadOnlyCollection<TypeMetadata>>(
            options.Value.Dynamic.AllowedEntityTypes.Select(modelMetadata.GetTypeMetadata).OfType<TypeMetadata>().ToList());

    // The nodes of that type in the parent's subtree, the parent included.
    public Task<IReadOnlyCollection<HierarchyNode>> GetAllAsync(DynamicReportEntityProviderQuery query, CancellationToken cancellationToken = default)
    {
        var hierarchy = hierarchyService.GetDefinition(DefaultHierarchyDefinitions.NavigationHierarchy);
        return Task.FromResult<IReadOnlyCollection<HierarchyNode>>(
            hierarchyService.GetSubtree(hierarchy, query.ParentHierarchyNodeId).Where(n => n.EntityType == query.EntityType).ToList());
    }

    /// <summary>
    /// Reuses the subtree and type filter, so an id outside the parent's subtree or of another
    /// entity type yields null even when that node exists.
    /// </summary>
    public async Task<HierarchyNode?> GetAsync(DynamicReportEntityProviderSingleQuery query, CancellationToken cancellationToken = default) =>
        (await GetAllAsync(query, cancellationToken)).FirstOrDefault(n => n.Id == query.EntityHierarchyNodeId);
}

public class DynamicReportGenerationService(IEnumerable<DynamicReportDataSourceRegistration> registrations, IServiceProvider services) : IDynamicReportGenerationService
{
    /// <summary>
    /// Only the yyyy-MM-dd part of ApplicationTime is used, so the time of day is dropped from the
    /// name.
    /// </summary>
    public Task<string> GenerateFileNameAsync(DynamicReportGenerationQuery query, CancellationToken cancellationToken = default) =>
        Task.FromResult($"{query.Report.Name} - {query.EntityNode.Name} - {query.Period.ApplicationTime:yyyy-MM-dd}.docx");

    // Fills the report's template from every registered data source.
    public async Task GenerateAsync(DynamicReportGenerationQuery query, Stream output, CancellationToken cancellationToken = default)
    {
        var sources = new Dictionary<string, object>();
        foreach (var registration in registrations)
        {
            // Resolved from the provider injected into this scoped service, so each factory lives
            // in the same scope as the caller.
            var factory = (IDynamicReportDataSourceFactory)services.GetService(registration.FactoryType)!;
            // Factories are awaited one at a time in registration order.
            sources[registration.Name] = await factory.CreateAsync(query, cancellationToken);
        }

        // The whole filled document is built in memory first and then written to output in a
        // single call.
        await output.WriteAsync(DocxTemplateFiller.Fill(query.Report.Template, sources), cancellationToken);
    }
}
