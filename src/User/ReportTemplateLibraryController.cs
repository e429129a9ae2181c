/*
 * Serves HTTP endpoints for the report template library: read, list, save a new template, save one
 * based on an existing template, delete, and download a template's file, all behind the
 * EditReports grant. Each action delegates to the library service. The service signals a missing
 * template by throwing ReportTemplateNotFoundException, and every action that takes a template ID
 * turns that into a 404 naming the ID. Downloads wrap the returned bytes in a stream and pick the
 * content type from the file name's extension through the GetContentType extension.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.StaticFiles;
using Lordetro.Em2s.Application.Authorization;
using Lordetro.Em2s.Application.Web.API;

namespace Lordetro.Em2s.Application.Reporting.User;

[ApiController]
[ApiExplorerSettings(GroupName = ApiGroupNames.ReportingV2)]
[Route("api/em2s.reporting/template")]
[Grant("EditReports")]
public class ReportTemplateLibraryController : ControllerBase
{
    private readonly IReportTemplateLibraryService templateLibraryService;

    public ReportTemplateLibraryController(IReportTemplateLibraryService templateLibraryService)
    {
        this.templateLibraryService = templateLibraryService;
    }

    /// <summary>
    /// Gets a report template.
    /// </summary>
    [ProducesResponseType(StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(string), StatusCodes.Status404NotFound)]
    [HttpGet("{templateId:guid}")]
    public async Task<ActionResult<ReportTemplateLibrary>> GetTemplateAsync(Guid templateId, CancellationToken cancellationToken)
    {
        try
        {
            // Only the template not-found exception becomes a 404, and other exceptions propagate.
            return await templateLibraryService.GetAsync(templateId, cancellationToken);
        }
        catch (ReportTemplateNotFoundException)
        {
            return NotFound($"Template with id {templateId} not found");
        }
    }

    /// <summary>
    /// Saves the provided template.
    /// </summary>
    [ProducesResponseType(StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(string), StatusCodes.Status404NotFound)]
    [HttpPost("{dedicatedTemplateId:guid}")]
    public async Task<ActionResult<ReportTemplateLibraryReference>> SaveTemplateFromTemplateAsync(Guid dedicatedTemplateId, [FromBody] ReportTemplateLibraryCreationFromTemplateRequest request, CancellationToken cancellationToken)
    {
        try
        {
            // The route ID and the body both go to SaveFromTemplateAsync. A not-found exception
            // for that call is reported against the route ID.
            return await templateLibraryService.SaveFromTemplateAsync(dedicatedTemplateId, request, cancellationToken);
        }
        catch (ReportTemplateNotFoundException)
        {
            return NotFound($"Template with id {dedicatedTemplateId} not found");
        }
    }

    /// <summary>
    /// Saves the provided template.
    /// </summary>
    [ProducesResponseType(StatusCodes.Status200OK)]
    [HttpPost()]
    public async Task<ActionResult<ReportTemplateLibraryReference>> SaveTemplateAsync([FromBody] ReportTemplateLibraryCreationRequest request, CancellationToken cancellationToken)
    {
        // Nothing is caught here, unlike the route-ID variant, so any exception from saving
        // propagates.
        return await templateLibraryService.SaveAsync(request, cancellationToken);
    }

    /// <summary>
    /// Deletes the template with the specified ID.
    /// </summary>
    [ProducesResponseType(StatusCodes.Status204NoContent)]
    [ProducesResponseType(typeof(string), StatusCodes.Status404NotFound)]
    [HttpDelete("{templateId:guid}")]
    public async Task<ActionResult> DeleteTemplateAsync(Guid templateId, CancellationToken cancellationToken)
    {
        try
        {
            await templateLibraryService.DeleteAsync(templateId, cancellationToken);
            // 204 is returned only after the service's delete completes without throwing.
            return NoContent();
        }
        catch (ReportTemplateNotFoundException)
        {
            return NotFound($"Template with id {templateId} not found");
        }
    }

    /// <summary>
    /// Downloads the provided template.
    /// </summary>
    [ProducesResponseType(StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(string), StatusCodes.Status404NotFound)]
    [Produces(typeof(FileStreamResult))]
    [HttpGet("download/{templateId:guid}")]
    public async Task<ActionResult> DownloadFileAsync(Guid templateId, CancellationToken cancellationToken)
    {
        try
        {
            // The whole file content is loaded into memory as a byte array before the response is
            // built.
            var file = await templateLibraryService.GetFileAsync(templateId, cancellationToken);
            // The stream wraps the same bytes. Setting Position to 0 makes sure the response is
            // written from the start.
            var stream = new MemoryStream(file.Content) { Position = 0 };
            // The content type comes from the file name's extension, so "x.pdf" is sent as
            // "application/pdf", and the same name is offered as the download name.
            return File(stream, file.FileName.GetContentType(), file.FileName);
        }
        catch (ReportTemplateNotFoundException)
        {
            return NotFound($"Template with id {templateId} not found");
        }
    }

    /// <summary>
    /// Gets the complete list of templates.
    /// </summary>
    [ProducesResponseType(StatusCodes.Status200OK)]
    [HttpGet("list")]
    public async Task<ActionResult<ICollection<ReportTemplateLibrary>>> GetAllAsync(CancellationToken cancellationToken)
    {
        // The full template list is returned with no paging or filtering applied here.
        var result = await templateLibraryService.GetAllAsync(cancellationToken);
        return this.OkTyped(result);
    }
}
