using System.ComponentModel.DataAnnotations;

namespace Lordetro.Em2s.Application.Reporting.Dynamic
{
    /// <summary>
    /// DTO for generation period.
    /// </summary>
    public record DynamicReportGenerationPeriodDto(
        /// <summary>
        /// Begin of scanned period.
        /// </summary>
        [Required] DateTime StartTime,

        /// <summary>
        /// Time of report generation.
        /// </summary>
        [Required] DateTime ApplicationTime,

        /// <summary>
        /// End of scanned period.
        /// </summary>
        [Required] DateTime EndTime);
}
