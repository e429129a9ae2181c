/*
 * Exposes a report's log entries and a request that prunes old entries; both actions pass the
 * service's Task straight back to the framework.
 */
using Microsoft.AspNetCore.Mvc;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Lordetro.Em2s.Application.Reporting.User
{
    [Route("api/em2s.reporting/logs")]
    [ApiController]
    [ApiExplorerSettings(GroupName = ApiGroupNames.ReportingV2)]
    public class ReportLogController : ControllerBase
    {
        private readonly IReportLogService reportLogService;

        public ReportLogController(IReportLogService reportLogService)
        {
            this.reportLogService = reportLogService;
        }

        [HttpGet("{reportId:guid}")]
        public Task<ICollection<ReportLog>> GetLogs(System.Guid reportId, CancellationToken cancellationToken)
        {
            // The service's Task is returned without awaiting, so any exception it raises surfaces
            // when the framework awaits it.
            return reportLogService.GetLogsAsync(reportId, cancellationToken);
        }

        [HttpDelete("removeOld")]
        public Task RemoveOldLogEntries(CancellationToken cancellationToken)
        {
            // This request takes no parameters other than cancellation, so which entries count as
            // old is decided entirely by the service.
            return reportLogService.RemoveOldLogEntries(cancellationToken);
        }
    }
}
