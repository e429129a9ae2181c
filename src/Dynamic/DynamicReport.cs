/*
 * Plain records for dynamic reports. The stored report carries template bytes, the node it hangs
 * on and an entity type name. The queries pick reports or entity nodes from the navigation
 * hierarchy. The generation query joins a report, an entity node, a period and an output format.
 */
using FendaVia.Em2s.Hierarchies;

namespace Lordetro.Em2s.Application.Reporting.Dynamic;

public record DynamicReport
{
    public Guid Id { get; init; }

    public string Name { get; init; } = null!;

    public string? Description { get; init; }

    public Guid HierarchyNodeId { get; init; }

    public string EntityType { get; init; } = null!;

    /// <summary>
    /// The docx bytes that DocxTemplateFiller fills; each tag names a registered data source and
    /// one of its members.
    /// </summary>
    public byte[] Template { get; init; } = null!;
}

public record DynamicReportQuery
{
    public HierarchyNode HierarchyNode { get; init; } = null!;
}

public record DynamicReportEntityProviderQuery
{
    public Guid ParentHierarchyNodeId { get; init; }

    public string EntityType { get; init; } = null!;
}

public record DynamicReportEntityProviderSingleQuery : DynamicReportEntityProviderQuery
{
    public Guid EntityHierarchyNodeId { get; init; }
}

public enum DynamicReportFormat
{
    Docx
}

/// <summary>
/// Only ApplicationTime goes into the generated file name, while QueryDataSourceFactory exposes all
/// three times to templates.
/// </summary>
public record DynamicReportGenerationPeriod(DateTime StartTime, DateTime ApplicationTime, DateTime EndTime);

public record DynamicReportGenerationQuery
{
    public DynamicReport Report { get; init; } = null!;

    public HierarchyNode EntityNode { get; init; } = null!;

    public DynamicReportGenerationPeriod Period { get; init; } = null!;

    public DynamicReportFormat Format { get; init; }
}
