using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace Lordetro.Em2s.Application.Reporting.User;

/// <summary>
/// Controller for managing report types.
/// </summary> 
[ApiController]
[ApiExplorerSettings(GroupName = ApiGroupNames.ReportingV2)]
[Route("api/em2s.reporting/types")]
public class ReportTypeController : ControllerBase
{
    /// <summary>
    /// This controller has no Grant attribute, unlike the other reporting controllers in this area.
    /// </summary>
    private readonly IReportTypeService reportTypeService;

    public ReportTypeController(IReportTypeService reportTypeService)
    {
        this.reportTypeService = reportTypeService;
    }

    /// <summary>
    /// Gets all of the report types
    /// </summary>
    [HttpGet()]
    public IEnumerable<ReportTypeResultModel> GetReportTypes()
    {
        // ToArray runs the projection once here, so the response holds a finished array rather
        // than a lazy sequence.
        return reportTypeService.GetReportTypes().Select(t => t.ToModel()).ToArray();
    }
}
