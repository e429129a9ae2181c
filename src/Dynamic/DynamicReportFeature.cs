/*
 * Lets startup code register named data source factories for dynamic reports, and supplies three
 * such factories. Registering a factory adds its type as a scoped service plus a singleton
 * registration pairing it with its name. DynamicReportGenerationService later enumerates the
 * registrations, resolves and awaits each factory, and hands the results to the template filler
 * keyed by name. Each factory here returns an anonymous object whose property names are the
 * members a template tag can read.
 */
using Microsoft.Extensions.DependencyInjection;
using FendaVia.Em2s.Hierarchies;
using Lordetro.Em2s.Application.BuildingBlocks.Modularity;
using Lordetro.Em2s.Application.Hierarchy;

namespace Lordetro.Em2s.Application.Reporting.Dynamic;

// Turns a generation query into the object that a template reads under the factory's registered name.
public interface IDynamicReportDataSourceFactory
{
    Task<object> CreateAsync(DynamicReportGenerationQuery query, CancellationToken cancellationToken = default);
}

public record DynamicReportDataSourceRegistration(string Name, Type FactoryType);

public class DynamicReportOptions(IServiceCollection services)
{
    public void RegisterDataSourceFactory<T>(string name) where T : class, IDynamicReportDataSourceFactory
    {
        // The generation service resolves the factory by this type, so without this line it gets
        // null back and the call on the factory fails.
        services.AddScoped<T>();
        // Registering one name twice adds two registrations, and the one enumerated later
        // overwrites the earlier one's object in the generation dictionary.
        services.AddSingleton(new DynamicReportDataSourceRegistration(name, typeof(T)));
    }
}

public static class DynamicReportFeatureExtensions
{
    public static void DynamicReport(this RuntimeFeatures features, Action<DynamicReportOptions> configure) =>
        configure(new DynamicReportOptions(features.Services));
}

public class ReportContextDataSourceFactory(IHierarchyService hierarchyService) : IDynamicReportDataSourceFactory
{
    public Task<object> CreateAsync(DynamicReportGenerationQuery query, CancellationToken cancellationToken = default) =>
        Task.FromResult<object>(new
        {
            query.Report.Name,
            query.Report.Description,
            Path = hierarchyService.ConstructPathFromHierarchy(DefaultHierarchyDefinitions.NavigationHierarchy, query.Report.HierarchyNodeId)
        });
}

public class SelectedEntityDataSourceFactory(IHierarchyService hierarchyService) : IDynamicReportDataSourceFactory
{
    /// <summary>
    /// Anonymous type members are public properties, so the filler's GetProperty lookup finds Id,
    /// Name, EntityType and Path.
    /// </summary>
    public Task<object> CreateAsync(DynamicReportGenerationQuery query, CancellationToken cancellationToken = default) =>
        Task.FromResult<object>(new
        {
            query.EntityNode.Id,
            query.EntityNode.Name,
            query.EntityNode.EntityType,
            Path = hierarchyService.ConstructPathFromHierarchy(DefaultHierarchyDefinitions.NavigationHierarchy, query.EntityNode.Id)
        });
}

public class QueryDataSourceFactory : IDynamicReportDataSourceFactory
{
    public Task<object> CreateAsync(DynamicReportGenerationQuery query, CancellationToken cancellationToken = default) =>
        Task.FromResult<object>(new { query.Period.StartTime, query.Period.ApplicationTime, query.Period.EndTime, query.Format });
}
