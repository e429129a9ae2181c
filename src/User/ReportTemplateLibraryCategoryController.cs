/*
 * Serves HTTP endpoints to read one report template category, list all categories, save a category
 * and delete one, all behind the EditReports grant. Each action passes straight through to the
 * category service. The service signals a missing category by throwing
 * ReportTemplateCategoryNotFoundException, and the read and delete actions turn that into a 404
 * whose body names the ID. The list and save actions catch nothing, so any exception from them
 * propagates unchanged.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Lordetro.Em2s.Application.Authorization;
using Lordetro.Em2s.Application.Web.API;

namespace Lordetro.Em2s.Application.Reporting.User;

[ApiController]
[ApiExplorerSettings(GroupName = ApiGroupNames.ReportingV2)]
[Route("api/em2s.reporting/template-categories")]
[Grant("EditReports")]
public class ReportTemplateLibraryCategoryController : ControllerBase
{
    private readonly IReportTemplateLibraryCategoryService templateLibraryCategoryService;

    public ReportTemplateLibraryCategoryController(IReportTemplateLibraryCategoryService templateLibraryCategoryService)
    {
        this.templateLibraryCategoryService = templateLibraryCategoryService;
    }

    /// <summary>
    /// Gets a report template category.
    /// </summary>
    [HttpGet("{categoryId:guid}")]
    [ProducesResponseType(StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(string), StatusCodes.Status404NotFound)]
    public async Task<ActionResult<ReportTemplateLibraryCategory>> GetCategoryAsync(Guid categoryId, CancellationToken cancellationToken)
    {
        // Only the category not-found exception is mapped, to a 404 carrying a text message. Any
        // other exception propagates.
        try
        {
            return await templateLibraryCategoryService.GetAsync(categoryId, cancellationToken);
        }
        catch (ReportTemplateCategoryNotFoundException)
        {
            return NotFound($"Category with id {categoryId} not found");
        }
    }

    /// <summary>
    /// Gets the complete list of categories.
    /// </summary>
    [ProducesResponseType(StatusCodes.Status200OK)]
    [HttpGet("list")]
    public async Task<ActionResult<ICollection<ReportTemplateLibraryCategory>>> GetAllAsync(CancellationToken cancellationToken)
    {
        // The full list is returned as is, with no paging or filtering applied here.
        var result = await templateLibraryCategoryService.GetAllAsync(cancellationToken);
        return this.OkTyped(result);
    }

    /// <summary>
    /// Saves the provided template category (creating a new one if it doesn't exist).
    /// </summary>
    [ProducesResponseType(StatusCodes.Status200OK)]
    [HttpPost]
    public async Task<ActionResult<ReportTemplateCategoryReference>> SaveCategoryAsync(ReportTemplateLibraryCategoryCreationRequest request, CancellationToken cancellationToken)
    {
        // Whether this creates or updates is decided by the service. Nothing is caught here, so
        // any exception from saving propagates.
        return await templateLibraryCategoryService.SaveAsync(request, cancellationToken);
    }

    /// <summary>
    /// Deletes the template category with the specified ID.
    /// </summary>
    [ProducesResponseType(StatusCodes.Status204NoContent)]
    [ProducesResponseType(typeof(string), StatusCodes.Status404NotFound)]
    [HttpDelete("{categoryId:guid}")]
    public async Task<ActionResult> DeleteCategoryAsync(Guid categoryId, CancellationToken cancellationToken)
    {
        try
        {
            // 204 is returned only after the service's delete completes without throwing.
            await templateLibraryCategoryService.DeleteAsync(categoryId, cancellationToken);
            return NoContent();
        }
        catch (ReportTemplateCategoryNotFoundException)
        {
            return NotFound($"Category with id {categoryId} not found");
        }
    }
}
