/*
 * Records a user report is made of and passes through: the stored report with its creation and
 * change stamps, the request that creates or edits one, query options and results, history and log
 * rows, the rendered file and the not-found errors.
 */
namespace Lordetro.Em2s.Application.Reporting.User;

public record Report
{
    public Guid Id { get; init; }

    public string Name { get; init; } = null!;

    public Guid ParentId { get; init; }

    public int TypeId { get; init; }

    public Guid TemplateId { get; init; }

    public string? CreatedBy { get; init; }

    public DateTime CreatedAt { get; init; }

    public string? ModifiedBy { get; init; }

    public DateTime? ModifiedAt { get; init; }

    // Filled only when asked for with ReportQueryExpandType.Template; not stored.
    public ReportTemplateAttachment? Template { get; init; }

    /// <summary>
    /// Copies only the four editable fields from the request; the id and audit stamps stay, and
    /// callers set those with their own with expression.
    /// </summary>
    public Report With(ReportCreationRequest request) =>
        this with { ParentId = request.ParentId, Name = request.Name, TypeId = request.TypeId, TemplateId = request.TemplateId };
}

public enum ReportQueryExpandType
{
    None,
    Template
}

public enum ReportQueryRecursionOption
{
    Children,
    Descendants
}

public record ReportReference(Guid Id);

public record ReportCreationRequest(Guid ParentId, string Name, int TypeId, Guid TemplateId);

public record ReportQueryFilter(string? Name = null, int? TypeId = null);

public record ReportsChunk(IReadOnlyCollection<Report> Items, int TotalCount);

public record ChangeParentReportResult(Report Report, string NewParentPath);

public record ReportHistoryEntry(Guid Id, Guid ReportId, DateTime Date, string? UserId, string Action);

public record ReportFile(string FileName, byte[] Content);

public record ReportLog(Guid Id, Guid ReportId, DateTime Date, string Message);

public interface IReportDataFilter
{
    string Id { get; }

    string Name { get; }
}

/// <summary>
/// The id is a hierarchy node id as text and is matched by exact string comparison when rendering.
/// </summary>
public record ReportDataFilter(string Id, string Name) : IReportDataFilter;

public record ReportTypeResultModel(int Id, string Name);

public class ReportNotFoundException(Guid id) : Exception($"Report with id {id} not found");

public class ReportTemplateNotFoundException(Guid id) : Exception($"Template with id {id} not found");
