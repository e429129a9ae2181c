/*
 * Records for template attachments, library categories and library entries, with the requests that
 * create them and the id-only references returned after saving. Also defines exceptions for a
 * missing attachment or category.
 */
namespace Lordetro.Em2s.Application.Reporting.User;

public record ReportTemplateAttachment(Guid Id, string FileName, byte[] Content, DateTime CreatedAt);

public record ReportTemplateReference(Guid Id, string FileName);

public record ReportTemplateLibraryCategory(Guid Id, string Name);

public record ReportTemplateLibraryCategoryCreationRequest(Guid? Id, string Name);

public record ReportTemplateCategoryReference(Guid Id);

/// <summary>
/// CategoryId may be null. Deleting a category sets it to null on that category's entries.
/// </summary>
public record ReportTemplateLibrary(Guid Id, string Name, Guid? CategoryId, Guid TemplateId);

public record ReportTemplateLibraryCreationRequest(Guid? Id, string Name, Guid? CategoryId, Guid TemplateId);

public record ReportTemplateLibraryCreationFromTemplateRequest(string Name, Guid? CategoryId);

public record ReportTemplateLibraryReference(Guid Id);

public class ReportTemplateAttachmentNotFoundException(Guid id) : Exception($"Report attachment with id {id} not found");

public class ReportTemplateCategoryNotFoundException(Guid id) : Exception($"Category with id {id} not found");
