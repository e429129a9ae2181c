using System.ComponentModel.DataAnnotations;

namespace Lordetro.Em2s.Application.Reporting.Dynamic
{
    /// <summary>
    /// DTO for dynamic report generation query.
    /// </summary>
    public record DynamicReportGenerationQueryDto : DynamicReportGenerationQueryBaseDto
    {
        /// <summary>
        /// Report ID.
        /// </summary>
        [Required]
        public Guid? ReportId { get; init; }
    }
}
