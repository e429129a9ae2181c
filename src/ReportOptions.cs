/*
 * Binds the Reporting configuration section: attachment and log retention spans, each thirty days
 * unless configured, and the entity type names allowed for dynamic reports, empty by default.
 */
namespace Lordetro.Em2s.Application.Reporting;

public class ReportOptions
{
    public const string SectionName = "Reporting";

    public ReportUserOptions User { get; set; } = new();

    public ReportDynamicOptions Dynamic { get; set; } = new();
}

public class ReportUserOptions
{
    public TimeSpan AttachmentRetentionDuration { get; set; } = TimeSpan.FromDays(30);

    public TimeSpan LogRetentionDuration { get; set; } = TimeSpan.FromDays(30);
}

public class ReportDynamicOptions
{
    public List<string> AllowedEntityTypes { get; set; } = [];
}
