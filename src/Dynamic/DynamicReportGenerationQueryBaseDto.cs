using System.ComponentModel.DataAnnotations;

namespace Lordetro.Em2s.Application.Reporting.Dynamic
{
    /// <summary>
    /// Base DTO for dynamic report generation query.
    /// </summary>
    public record DynamicReportGenerationQueryBaseDto
    {
        /// <summary>
        /// Entity ID.
        /// </summary>
        [Required]
        public Guid? EntityId { get; init; }

        /// <summary>
        /// Scanning period.
        /// </summary>
        [Required]
        public DynamicReportGenerationPeriodDto Period { get; init; } = default!;

        /// <summary>
        /// File format of the generated report.
        /// </summary>
        [Required]
        public DynamicReportFormat? FileFormat { get; set; }
    }
}
