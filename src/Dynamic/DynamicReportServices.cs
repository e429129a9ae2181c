/*
 * Declares the three contracts behind dynamic reports. They cover storing and listing report
 * definitions, choosing the entity nodes a report can run for, and producing a report's file name
 * and docx content. AddReportingCore registers DynamicReportService, DynamicReportEntityProvider
 * and DynamicReportGenerationService as their scoped implementations.
 */
using FendaVia.Em2s.Hierarchies;
using FendaVia.Em2s.Metadata;

namespace Lordetro.Em2s.Application.Reporting.Dynamic;

public interface IDynamicReportService
{
    Task<IReadOnlyCollection<DynamicReport>> GetAllAsync(DynamicReportQuery query, CancellationToken cancellationToken = default);

    Task<DynamicReport?> GetAsync(Guid id, CancellationToken cancellationToken = default);

    Task<DynamicReport> UpsertAsync(DynamicReport report, CancellationToken cancellationToken = default);

    Task<bool> DeleteAsync(Guid id, CancellationToken cancellationToken = default);
}

public interface IDynamicReportEntityProvider
{
    Task<IReadOnlyCollection<TypeMetadata>> GetAllowedTypesAsync(CancellationToken cancellationToken = default);

    Task<IReadOnlyCollection<HierarchyNode>> GetAllAsync(DynamicReportEntityProviderQuery query, CancellationToken cancellationToken = default);

    Task<HierarchyNode?> GetAsync(DynamicReportEntityProviderSingleQuery query, CancellationToken cancellationToken = default);
}

public interface IDynamicReportGenerationService
{
    Task<string> GenerateFileNameAsync(DynamicReportGenerationQuery query, CancellationToken cancellationToken = default);

    /// <summary>
    /// The implementation writes the document at the stream's current position and leaves the
    /// stream open.
    /// </summary>
    Task GenerateAsync(DynamicReportGenerationQuery query, Stream output, CancellationToken cancellationToken = default);
}
