/*
 * Serves HTTP endpoints to list, read, download the template of, create, update and delete dynamic
 * reports, each tied to a node of the navigation hierarchy. Besides the Grant attributes, every
 * action asks the authorization checker about a specific node. For existing reports that node is
 * the stored one, read after loading, and for Create it comes from the request body. Bodies become
 * DynamicReport models through ToModelAsync and are saved with the service's upsert. Results go
 * back as DTOs built by ToDtoAsync, which adds the node's path and the caller's edit right, and
 * the list endpoint shares one cache so each distinct node is resolved once.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using FendaVia.Em2s.Hierarchies;
using FendaVia.Em2s.Metadata;
using Lordetro.Em2s.Application.Authorization;
using Lordetro.Em2s.Application.Hierarchy;
using Lordetro.Em2s.Application.Web.API;

namespace Lordetro.Em2s.Application.Reporting.Dynamic;

[ApiController]
[ApiExplorerSettings(GroupName = ApiGroupNames.ReportingV2)]
[Route("api/em2s.reporting/dynamic-report")]
[Grant("GenerateDynamicReports")]
public class DynamicReportController : ControllerBase
{
    private readonly IDynamicReportService reportService;
    private readonly IHierarchyService hierarchyService;
    /// <summary>
    /// Used only to look up the entity type's display name when building DTOs.
    /// </summary>
    private readonly IModelMetadata modelMetadata;
    private readonly IAuthorizationChecker authorizationChecker;

    public DynamicReportController(IDynamicReportService reportService, IHierarchyService hierarchyService, IModelMetadata modelMetadata, IAuthorizationChecker authorizationChecker)
    {
        this.reportService = reportService;
        this.hierarchyService = hierarchyService;
        this.modelMetadata = modelMetadata;
        this.authorizationChecker = authorizationChecker;
    }

    [HttpGet]
    public async Task<ActionResult<IReadOnlyCollection<DynamicReportDto>>> GetAll([FromQuery, Required] Guid hierarchyNodeId, CancellationToken cancellationToken = default)
    {
        // Listing needs the generate right, not the edit right, and it is checked on the requested
        // node before anything is loaded.
        if (!await authorizationChecker.CanGenerateDynamicReportsAsync(hierarchyNodeId))
        {
            return Forbid();
        }

        // get hierarchy node to filter by
        var hierarchy = hierarchyService.GetDefinition(DefaultHierarchyDefinitions.NavigationHierarchy);
        // The node is resolved in the navigation hierarchy, and the query filters by the node
        // object rather than by the raw ID.
        var hierarchyNode = hierarchyService.GetNode(hierarchy, hierarchyNodeId);

        var query = new DynamicReportQuery
        {
            HierarchyNode = hierarchyNode.Node
        };

        var reports = await reportService.GetAllAsync(query, cancellationToken);
        // The collection overload shares one metadata cache, so reports on the same node cost one
        // path lookup and one permission check.
        var reportDtos = await this.ToDtoAsync(reports);
        return this.OkTyped(reportDtos);
    }

    [HttpGet("{id}")]
    [Grant("EditDynamicReports")]
    public async Task<ActionResult<DynamicReportDto>> Get(Guid id, CancellationToken cancellationToken = default)
    {
        // The report is loaded before the permission check because the node to check is stored on
        // the report, so an unknown ID returns 404 before any authorization is checked.
        var report = await reportService.GetAsync(id, cancellationToken);

        if (report == null)
            return NotFound();

        if (!await authorizationChecker.CanEditDynamicReportsAsync(report.HierarchyNodeId))
        {
            return Forbid();
        }

        return await this.ToDtoAsync(report);
    }

    [HttpGet("{id}/template")]
    [Grant("EditDynamicReports")]
    [ProducesResponseType(typeof(FileResult), StatusCodes.Status200OK)]
    public async Task<IActionResult> GetTemplate(Guid id, CancellationToken cancellationToken = default)
    {
        var report = await reportService.GetAsync(id, cancellationToken);

        if (report == null)
        {
            return NotFound();
        }

        if (!await authorizationChecker.CanEditDynamicReportsAsync(report.HierarchyNodeId))
        {
            return Forbid();
        }

        // The template bytes are sent as generic binary, and the download name is the report name
        // plus "Template.docx", so a report named "Sales" downloads as "SalesTemplate.docx".
        return new FileContentResult(report.Template, "application/octet-stream")
        {
            FileDownloadName = report.Name + "Template.docx"
        };
    }

    [HttpPost]
    [Grant("EditDynamicReports")]
    public async Task<ActionResult<DynamicReportDto>> Create(DynamicReportEditDto reportDto, CancellationToken cancellationToken = default)
    {
        // A new GUID is generated here, so the client cannot choose the ID. The model is built
        // first because the permission check needs its node ID, and a body without a node ID is
        // checked as Guid.Empty.
        var report = await ToModelAsync(Guid.NewGuid(), reportDto);

        if (!await authorizationChecker.CanEditDynamicReportsAsync(report.HierarchyNodeId))
        {
            return Forbid();
        }

        // The template is validated only after the permission check, and both null and empty
        // templates are rejected with a validation problem keyed "Template".
        if (reportDto.Template is null || !reportDto.Template.Any())
        {
            ModelState.AddModelError("Template", "Report template is required.");
            return ValidationProblem();
        }

        var persistedReport = await reportService.UpsertAsync(report, cancellationToken);
        return await this.ToDtoAsync(persistedReport);
    }

    [HttpPut("{id}")]
    [Grant("EditDynamicReports")]
    public async Task<ActionResult<DynamicReportDto>> Update(Guid id, DynamicReportEditDto reportDto, CancellationToken cancellationToken = default)
    {
        // An update must pass the edit check at the report's current node, and also at the target
        // node when the body moves the report.
        var persistedReport = await reportService.GetAsync(id, cancellationToken);

        if (persistedReport == null)
            return NotFound();

        if (!await authorizationChecker.CanEditDynamicReportsAsync(persistedReport.HierarchyNodeId))
        {
            return Forbid();
        }

        // you can't assign the report to a place where you can't edit reports
        if (persistedReport.HierarchyNodeId != reportDto.HierarchyNodeId &&
            !await authorizationChecker.CanEditDynamicReportsAsync(reportDto.HierarchyNodeId.GetValueOrDefault()))
        {
            return Forbid();
        }

        // The route ID is used, so the body cannot retarget a different report; the upsert
        // replaces every field, and a body without a template keeps the stored one.
        var report = await ToModelAsync(id, reportDto);
        // ToModelAsync copies the body's template even when it is null, and the with expression
        // swaps in the stored bytes only in that null case, so a non-null empty template is saved
        // as given.
        var updatedReport = await reportService.UpsertAsync(report with { Template = reportDto.Template ?? persistedReport.Template }, cancellationToken);

        return await this.ToDtoAsync(updatedReport);
    }

    [HttpDelete("{id}")]
    [Grant("EditDynamicReports")]
    public async Task<ActionResult<bool>> Delete(Guid id, CancellationToken cancellationToken = default)
    {
        var existingReport = await reportService.GetAsync(id, cancellationToken);
        
        if (existingReport == null)
            return NotFound();

        if (!await authorizationChecker.CanEditDynamicReportsAsync(existingReport.HierarchyNodeId))
        {
            return Forbid();
        }

        // The service's boolean result is returned as the response body.
        return await reportService.DeleteAsync(id, cancellationToken);
    }

    /// <summary>
    /// The condition is true when the cache is null (null != true) or lacks the node. With no
    /// cache, every call computes the metadata afresh, and with a cache, TryAdd stores the first
    /// result for later reports on the same node.
    /// </summary>
    private async Task<DynamicReportDto> ToDtoAsync(DynamicReport report, IDictionary<Guid, HierarchyMetadata>? hierarchyMetadataCache = null)
    {
        // retrieve hierarchy path from cache if defined
        if (hierarchyMetadataCache?.TryGetValue(report.HierarchyNodeId, out var cachedMetadata) != true)
        {
            cachedMetadata = await GetHierarchyMetadata(report.HierarchyNodeId);

            hierarchyMetadataCache?.TryAdd(report.HierarchyNodeId, cachedMetadata);
        }

        // EntityTypeDisplayName is null when the metadata returned for the type is not a
        // TypeMetadata.
        return new DynamicReportDto
        {
            Id = report.Id,
            Name = report.Name,
            Description = report.Description,
            EntityType = report.EntityType,
            EntityTypeDisplayName = (modelMetadata.GetTypeMetadata(report.EntityType) as TypeMetadata)?.DisplayName,
            HierarchyNodeId = report.HierarchyNodeId,
            HierarchyNodePath = cachedMetadata!.Path,
            CanEdit = cachedMetadata.CanEdit,
        };
    }

    private async Task<IReadOnlyCollection<DynamicReportDto>> ToDtoAsync(IReadOnlyCollection<DynamicReport> reports)
    {
        // The dictionary lives only for this call, so ten reports spread over two nodes trigger
        // two metadata lookups.
        var hierarchyMetadataCache = new Dictionary<Guid, HierarchyMetadata>();
            
        // Reports are converted one at a time in input order, and the capacity is preset to the
        // input count.
        var reportDtos = new List<DynamicReportDto>(reports.Count);

        foreach (var report in reports)
        {
            var reportDto = await ToDtoAsync(report, hierarchyMetadataCache);

            reportDtos.Add(reportDto);
        }

        return reportDtos;
    }

    /// <summary>
    /// The method completes synchronously and wraps the model in a finished task. A missing
    /// HierarchyNodeId becomes Guid.Empty through GetValueOrDefault.
    /// </summary>
    private Task<DynamicReport> ToModelAsync(Guid id, DynamicReportEditDto report)
    {
        var model = new DynamicReport
        {
            Id = id,
            Name = report.Name,
            Description = report.Description,
            HierarchyNodeId = report.HierarchyNodeId.GetValueOrDefault(),
            EntityType = report.EntityType,
            Template = report.Template
        };

        return Task.FromResult(model);
    }

    private async Task<HierarchyMetadata> GetHierarchyMetadata(Guid hierarchyNodeId)
    {
        var hierarchyPath = hierarchyService.ConstructPathFromHierarchy(DefaultHierarchyDefinitions.NavigationHierarchy, hierarchyNodeId);
        // CanEdit reflects the current caller's edit right at that node, which lets clients know
        // whether edit actions on the report will be allowed.
        var canEdit = await authorizationChecker.CanEditDynamicReportsAsync(hierarchyNodeId);

        return new HierarchyMetadata(hierarchyPath, canEdit);
    }

    /// <summary>
    /// A private pair of node path and edit flag that is shared between the metadata cache and the
    /// DTO builder.
    /// </summary>
    private record HierarchyMetadata(string Path, bool CanEdit);
}
