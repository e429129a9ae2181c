/*
 * Tests the template file endpoints as alice: raw attachments, template categories and library
 * templates, each through create, read and delete, and then the purge task. A missing id gives
 * NotFound with "with id {id} not found" in the body, which AssertNotFoundAsync checks. Content is
 * three plain bytes rather than a real docx, so the tests show that files are stored and served as
 * given.
 */
using System.Net;
using System.Net.Http.Json;
using Lordetro.Em2s.Application.Reporting.Repository.Sql;
using Lordetro.Em2s.Application.Reporting.User;
using Microsoft.EntityFrameworkCore;

namespace Reporting.Tests;

public class TemplateFileTests(ReportingHostFactory host) : IClassFixture<ReportingHostFactory>
{
    private const string Attachments = "/api/em2s.reporting/attachments";
    private const string Categories = "/api/em2s.reporting/template-categories";
    private const string Library = "/api/em2s.reporting/template";
    private static readonly byte[] Content = [1, 2, 3];

    /// <summary>
    /// xUnit builds a new class instance for each test, so each test gets its own client from the
    /// shared factory.
    /// </summary>
    private readonly HttpClient client = host.Client();

    /// <summary>
    /// The attachment is sent as a base64 JSON string, and its file name comes from the route.
    /// </summary>
    private async Task<Guid> UploadAsync() =>
        (await (await client.PostAsJsonAsync($"{Attachments}/Monthly.docx", Convert.ToBase64String(Content))).ReadAsync<ReportTemplateReference>()).Id;

    private async Task<Guid> SaveTemplateAsync(ReportTemplateLibraryCreationRequest request) =>
        (await (await client.PostAsJsonAsync(Library, request)).ReadAsync<ReportTemplateLibraryReference>()).Id;

    /// <summary>
    /// The caller starts the call; it is only awaited here.
    /// </summary>
    private async Task AssertNotFoundAsync(Task<HttpResponseMessage> call, Guid id)
    {
        var response = await call;
        Assert.Equal(HttpStatusCode.NotFound, response.StatusCode);
        Assert.Contains($"with id {id} not found", await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task AttachmentIsStoredReadDownloadedAndDeleted()
    {
        var id = await UploadAsync();

        var stored = await (await client.GetAsync($"{Attachments}/{id}")).ReadAsync<ReportTemplateAttachment>();
        var download = await client.GetAsync($"{Attachments}/download/{id}");

        Assert.Equal("Monthly.docx", stored.FileName);
        Assert.Equal(Content, stored.Content);
        // The download carries the docx media type even though the bytes are not a docx.
        Assert.Equal("application/vnd.openxmlformats-officedocument.wordprocessingml.document", download.Content.Headers.ContentType!.MediaType);
        Assert.Equal(Content, await download.Content.ReadAsByteArrayAsync());
        // After the delete, both reading and deleting the id give NotFound.
        Assert.Equal(HttpStatusCode.NoContent, (await client.DeleteAsync($"{Attachments}/{id}")).StatusCode);
        await AssertNotFoundAsync(client.GetAsync($"{Attachments}/{id}"), id);
        await AssertNotFoundAsync(client.DeleteAsync($"{Attachments}/{id}"), id);
    }

    [Fact]
    public async Task CategoryIsCreatedRenamedListedAndDeletedLeavingItsTemplates()
    {
        var id = (await (await client.PostAsJsonAsync(Categories, new ReportTemplateLibraryCategoryCreationRequest(null, "Energy"))).ReadAsync<ReportTemplateCategoryReference>()).Id;
        // Posting with an existing id renames that category instead of making a new one.
        await client.PostAsJsonAsync(Categories, new ReportTemplateLibraryCategoryCreationRequest(id, "Energy reports"));
        var template = await SaveTemplateAsync(new(null, "Monthly", id, await UploadAsync()));

        Assert.Equal("Energy reports", (await (await client.GetAsync($"{Categories}/{id}")).ReadAsync<ReportTemplateLibraryCategory>()).Name);
        Assert.Contains(new ReportTemplateLibraryCategory(id, "Energy reports"), await (await client.GetAsync($"{Categories}/list")).ReadAsync<List<ReportTemplateLibraryCategory>>());
        // Deleting the category keeps the template that used it and clears its CategoryId, as the
        // last assertion shows.
        Assert.Equal(HttpStatusCode.NoContent, (await client.DeleteAsync($"{Categories}/{id}")).StatusCode);
        await AssertNotFoundAsync(client.GetAsync($"{Categories}/{id}"), id);
        await AssertNotFoundAsync(client.DeleteAsync($"{Categories}/{id}"), id);
        Assert.Null((await (await client.GetAsync($"{Library}/{template}")).ReadAsync<ReportTemplateLibrary>()).CategoryId);
    }

    [Fact]
    public async Task LibraryTemplateIsSavedUpdatedCopiedDownloadedAndDeleted()
    {
        var file = await UploadAsync();
        var id = await SaveTemplateAsync(new(null, "Monthly", null, file));
        await SaveTemplateAsync(new(id, "Monthly energy", null, file));
        // Posting to the library route with an attachment id creates a library template from that
        // file. The copy points at a new attachment that holds the same bytes.
        var copy = (await (await client.PostAsJsonAsync($"{Library}/{file}", new ReportTemplateLibraryCreationFromTemplateRequest("Copy", null))).ReadAsync<ReportTemplateLibraryReference>()).Id;
        var missing = Guid.NewGuid();

        Assert.Contains(new ReportTemplateLibrary(id, "Monthly energy", null, file), await (await client.GetAsync($"{Library}/list")).ReadAsync<List<ReportTemplateLibrary>>());
        Assert.NotEqual(file, (await (await client.GetAsync($"{Library}/{copy}")).ReadAsync<ReportTemplateLibrary>()).TemplateId);
        Assert.Equal(Content, await client.GetByteArrayAsync($"{Library}/download/{copy}"));
        // A missing attachment id gives the same NotFound message, naming that id.
        await AssertNotFoundAsync(client.PostAsJsonAsync($"{Library}/{missing}", new ReportTemplateLibraryCreationFromTemplateRequest("Copy", null)), missing);
        Assert.Equal(HttpStatusCode.NoContent, (await client.DeleteAsync($"{Library}/{id}")).StatusCode);
        // All three calls start together, and only after the delete has finished.
        foreach (var call in new[] { client.GetAsync($"{Library}/{id}"), client.GetAsync($"{Library}/download/{id}"), client.DeleteAsync($"{Library}/{id}") })
        {
            await AssertNotFoundAsync(call, id);
        }
    }

    [Fact]
    public async Task PurgeTaskDeletesOnlyOldFilesThatNothingUses()
    {
        var db = host.Service<ReportingDbContext>();
        // Unused files aged 31 days are purged and those aged 29 days are kept, so the age limit
        // lies between the two.
        var old = DateTime.UtcNow.AddDays(-31);
        ReportTemplateAttachment File(DateTime createdAt) => new(Guid.NewGuid(), "t.docx", Content, createdAt);
        var (unused, byLibrary, byReport, recent) = (File(old), File(old), File(old), File(DateTime.UtcNow.AddDays(-29)));
        // The library template and the report hold the only references to byLibrary and byReport,
        // and those references keep both files.
        db.AddRange(unused, byLibrary, byReport, recent, new ReportTemplateLibrary(Guid.NewGuid(), "Kept", null, byLibrary.Id),
            new Report { Id = Guid.NewGuid(), Name = "Kept", TemplateId = byReport.Id });
        await db.SaveChangesAsync();

        host.RunTask("Report Attachment File Purge Task");

        var left = await db.ReportTemplateAttachments.Select(a => a.Id).ToListAsync();
        Assert.DoesNotContain(unused.Id, left);
        Assert.Contains(byLibrary.Id, left);
        Assert.Contains(byReport.Id, left);
        Assert.Contains(recent.Id, left);
    }
}
