using System.ComponentModel.DataAnnotations;

namespace Lordetro.Em2s.Application.Reporting.Dynamic
{
    /// <summary>
    /// DTO for dynamic report test generation query.
    /// </summary>
    public record DynamicReportTestGenerationQueryDto : DynamicReportGenerationQueryBaseDto
    {
        /// <summary>
        /// Report.
        /// </summary>
        [Required]
        public DynamicReportEditDto Report { get; init; } = default!;
    }
}
