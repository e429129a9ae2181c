/*
 * HTTP API for report template attachments: save, fetch, delete and download. Every action
 * forwards to IReportAttachmentService. The read, delete and download actions turn
 * ReportTemplateAttachmentNotFoundException into a 404 response with a text message.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Lordetro.Em2s.Application.Authorization;

namespace Lordetro.Em2s.Application.Reporting.User;

[Route("api/em2s.reporting/attachments")]
[ApiController]
[ApiExplorerSettings(GroupName = ApiGroupNames.ReportingV2)]
[Grant("EditReports")]
public class ReportAttachmentController : ControllerBase
{
    private readonly IReportAttachmentService attachmentService;

    public ReportAttachmentController(IReportAttachmentService attachmentService)
    {
        this.attachmentService = attachmentService;
    }

    [ProducesResponseType(StatusCodes.Status200OK)]
    [HttpPost("{fileName}")]
    public async Task<ActionResult<ReportTemplateReference>> SaveAsync(
        string fileName,
        [FromBody] string content,
        CancellationToken cancellationToken) => await attachmentService.SaveAsync(fileName, content, cancellationToken);

    [ProducesResponseType(StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(string), StatusCodes.Status404NotFound)]
    [HttpGet("{attachmentId:guid}")]
    public async Task<ActionResult<ReportTemplateAttachment>> GetAsync(Guid attachmentId, CancellationToken cancellationToken)
    {
        try
        {
            // Returns the attachment directly when the service finds it.
            return await attachmentService.GetAsync(attachmentId, cancellationToken);
        }
        catch (ReportTemplateAttachmentNotFoundException)
        {
            // Only the not-found exception becomes a 404; any other exception propagates.
            return NotFound($"Report attachment with id {attachmentId} not found");
        }
    }

    [ProducesResponseType(StatusCodes.Status204NoContent)]
    [ProducesResponseType(typeof(string), StatusCodes.Status404NotFound)]
    [HttpDelete("{attachmentId:guid}")]
    public async Task<ActionResult> DeleteAsync(Guid attachmentId, CancellationToken cancellationToken)
    {
        try
        {
            await attachmentService.DeleteAsync(attachmentId, cancellationToken);
        }
        catch (ReportTemplateAttachmentNotFoundException)
        {
            return NotFound($"Report attachment with id {attachmentId} not found");
        }

        // Reached only when the delete completed without the not-found exception.
        return NoContent();
    }

    [ProducesResponseType(StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(string), StatusCodes.Status404NotFound)]
    [Produces(typeof(FileStreamResult))]
    [HttpGet("download/{attachmentId:guid}")]
    public async Task<ActionResult> DownloadFileAsync(Guid attachmentId, CancellationToken cancellationToken)
    {
        try
        {
            var file = await attachmentService.DownloadFileAsync(attachmentId, cancellationToken);
            // The whole file content is already in memory and is wrapped in a stream read from the
            // start. The file result disposes the stream after writing the response.
            var stream = new MemoryStream(file.Content) { Position = 0 };
            // The content type comes from the file name, and passing the name as the download name
            // makes the response a named attachment.
            return File(stream, FileExtensions.GetContentType(file.FileName), file.FileName);
        }
        catch (ReportTemplateAttachmentNotFoundException)
        {
            return NotFound($"Report attachment with id {attachmentId} not found");
        }
    }
}
