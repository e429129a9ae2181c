/*
 * Returns the data filters defined for a report in a named hierarchy by passing the route values
 * straight to the data filter service and returning its read-only collection as the response body.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;

namespace Lordetro.Em2s.Application.Reporting.User
{
    [Route("api/em2s.reporting/datafilter")]
    [ApiController]
    [ApiExplorerSettings(GroupName = ApiGroupNames.ReportingV2)]
    public class ReportDataFilterController : ControllerBase
    {
        private readonly IReportDataFilterService reportDataFilterService;

        public ReportDataFilterController(IReportDataFilterService reportDataFilterService)
        {
            this.reportDataFilterService = reportDataFilterService;
        }

        [HttpGet("{hierarchyName}/{reportId:guid}")]
        [ProducesResponseType(StatusCodes.Status200OK)]
        [Produces(typeof(ReadOnlyCollection<IReportDataFilter>))]
        public async Task<ReadOnlyCollection<IReportDataFilter>> GetReportDataFilters(string hierarchyName, Guid reportId, CancellationToken cancellationToken)
        {
            // The service result is returned as it is, so a 200 body is a ReadOnlyCollection of
            // IReportDataFilter.
            return await reportDataFilterService.GetReportDataFilters(hierarchyName, reportId, cancellationToken);
        }
    }
}
