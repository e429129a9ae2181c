/*
 * Renders a report to a downloadable file, either for a given date or as the latest version, and
 * streams the bytes back with a content type derived from the file name. Each action first loads
 * the report to find its parent, and a caller without generate rights on that parent gets 403.
 * Unknown hierarchies and reports become 404 responses with a text message, as in
 * ReportController.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Lordetro.Em2s.Application.Authorization;
using Lordetro.Em2s.Application.Web.API;
using Lordetro.Em2s.Application.Web.API.Abstractions.Hierarchy;
using Lordetro.Em2s.Application.Web.API.Identity;

namespace Lordetro.Em2s.Application.Reporting.User
{
    [Route("api/em2s.reporting/execution")]
    [ApiController]
    [ApiExplorerSettings(GroupName = ApiGroupNames.ReportingV2)]
    public class ReportExecutionController : ControllerBase
    {
        /// <summary>
        /// Used only to load the report so that its parent can be checked before rendering.
        /// </summary>
        private readonly IReportService reportConfigurationService;
        private readonly IReportExecutionService reportExecutionService;
        private readonly IAuthorizationChecker authorizationChecker;

        public ReportExecutionController(
            IReportService reportConfigurationService,
            IReportExecutionService reportExecutionService, 
            IAuthorizationChecker authorizationChecker)
        {
            this.reportConfigurationService = reportConfigurationService;
            this.reportExecutionService = reportExecutionService;
            this.authorizationChecker = authorizationChecker;
        }

        [ProducesResponseType(StatusCodes.Status200OK)]
        [ProducesResponseType(StatusCodes.Status403Forbidden)]
        [ProducesResponseType(typeof(string), StatusCodes.Status404NotFound)]
        [Produces(typeof(FileStreamResult))]
        [HttpGet("{hierarchyName}/{reportId:guid}")]
        public async Task<ActionResult> RenderFileAsync(string hierarchyName, Guid reportId, string fileExtension, DateTimeOffset date, string dataFilterId, CancellationToken cancellationToken)
        {
            try
            {
                // The lookup with no expansion serves two purposes: it turns an unknown hierarchy
                // or report into a 404, and it supplies the ParentId for the permission check.
                var report = await reportConfigurationService.GetAsync(hierarchyName, reportId, ReportQueryExpandType.None, cancellationToken);
                if (!await ReportingAuthorizationCheckerHelper.CanGenerateReportsAsync(authorizationChecker, report.ParentId))
                {
                    return Forbid();
                }
                // The date is converted to its UTC DateTime, so a +01:00 offset moves it back one
                // hour. The file extension and dataFilterId go to the renderer unchanged.
                var file = await reportExecutionService.RenderAsync(hierarchyName, reportId, fileExtension, date.UtcDateTime, dataFilterId, cancellationToken);
                // Position is set to 0 so the file result reads the rendered bytes from the
                // beginning.
                var memStream = new MemoryStream(file.Content) { Position = 0 };
                return File(memStream, file.FileName.GetContentType(), file.FileName);
            }
            catch (HierarchyNotFoundException)
            {
                return NotFound($"Hierarchy {hierarchyName} not found");
            }
            catch (ReportNotFoundException)
            {
                return NotFound($"Report with id {reportId} not found");
            }
        }

        [ProducesResponseType(StatusCodes.Status200OK)]
        [ProducesResponseType(StatusCodes.Status403Forbidden)]
        [ProducesResponseType(typeof(string), StatusCodes.Status404NotFound)]
        [Produces(typeof(FileStreamResult))]
        [HttpGet("{hierarchyName}/{reportId:guid}/latest")]
        public async Task<ActionResult> RenderLatestFileAsync(string hierarchyName, Guid reportId, string fileExtension, string dataFilterId, CancellationToken cancellationToken)
        {
            try
            {
                var report = await reportConfigurationService.GetAsync(hierarchyName, reportId, ReportQueryExpandType.None, cancellationToken);
                if (!await ReportingAuthorizationCheckerHelper.CanGenerateReportsAsync(authorizationChecker, report.ParentId))
                {
                    return Forbid();
                }
                // Same flow as RenderFileAsync, except that no date is sent and the service
                // decides which rendering is the latest.
                var file = await reportExecutionService.RenderLatestAsync(hierarchyName, reportId, fileExtension, dataFilterId, cancellationToken);
                var memStream = new MemoryStream(file.Content) { Position = 0 };
                return File(memStream, file.FileName.GetContentType(), file.FileName);
            }
            catch (HierarchyNotFoundException)
            {
                return NotFound($"Hierarchy {hierarchyName} not found");
            }
            catch (ReportNotFoundException)
            {
                return NotFound($"Report with id {reportId} not found");
            }
        }
    }
}
