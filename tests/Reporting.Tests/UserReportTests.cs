/*
 * Integration tests that drive the reporting HTTP API through the shared host fixture, mostly as
 * the user alice, with bob and carol as users who have fewer rights. The helpers chain three
 * steps: upload a template file, save a report that points to it, then read or list reports. Each
 * test builds its own reports on the fixture's fixed Workspace, Energy and Maintenance parents.
 * The tests check access rights, change history, listing and paging, cloning and deleting,
 * downloads, report types and data filters, rendering with its log, log cleanup and how each
 * report type computes its period.
 */
using System.Net;
using System.Net.Http.Json;
using Lordetro.Em2s.Application.Reporting.Repository.Sql;
using Lordetro.Em2s.Application.Reporting.User;
using static Reporting.Tests.ReportingHostFactory;

namespace Reporting.Tests;

public class UserReportTests(ReportingHostFactory host) : IClassFixture<ReportingHostFactory>
{
    /// <summary>
    /// Base route of the report endpoints; the attachments, types, datafilter, execution and logs
    /// routes sit beside it under the same reporting prefix.
    /// </summary>
    private const string Api = "/api/em2s.reporting/report";
    /// <summary>
    /// One-paragraph document whose tags print six report fields separated by '|', so the render
    /// test can compare a rendered paragraph with a single expected string.
    /// </summary>
    private static readonly byte[] Template = Docx.Create(["<<[Report.Name]>>|<<[Report.Type]>>|<<[Report.Path]>>|<<[Report.Filter]>>|<<[Report.PeriodStart]>>|<<[Report.PeriodEnd]>>"]);

    /// <summary>
    /// Default caller for every helper; tests that need other users call host.Client with their
    /// name.
    /// </summary>
    private readonly HttpClient alice = host.Client();

    /// <summary>
    /// Posts the template bytes as a base64 JSON string and returns the stored attachment id, so
    /// each call creates a new file.
    /// </summary>
    private async Task<Guid> TemplateFileAsync() =>
        (await (await alice.PostAsJsonAsync("/api/em2s.reporting/attachments/t.docx", Convert.ToBase64String(Template))).ReadAsync<ReportTemplateReference>()).Id;

    /// <summary>
    /// Type 2 is the weekly type, as the period theory shows: 2026-12-20 maps to 2026-12-14 through
    /// 2026-12-21.
    /// </summary>
    private async Task<Guid> SaveAsync(Guid parent, string name = "Energy weekly", int type = 2) =>
        (await (await alice.PostAsJsonAsync(Api, new ReportCreationRequest(parent, name, type, await TemplateFileAsync()))).ReadAsync<ReportReference>()).Id;

    /// <summary>
    /// Asks for one item per page, so Items holds at most one report while TotalCount counts every
    /// match; recursion is Children or Descendants.
    /// </summary>
    private async Task<ReportsChunk> ListAsync(string recursion, int skip, ReportQueryFilter filter) =>
        await (await alice.PostAsJsonAsync($"{Api}/list/Workspace/{Workspace}?queryRecursionOption={recursion}&skip={skip}&take=1", filter)).ReadAsync<ReportsChunk>();

    [Fact]
    public async Task SaveAndUpdateNeedEditRightsAtTheParent()
    {
        var id = await SaveAsync(Energy);
        var request = new ReportCreationRequest(Energy, "Renamed", 1, await TemplateFileAsync());

        await (await alice.PutAsJsonAsync($"{Api}/{id}", request)).ReadAsync<ReportReference>();

        Assert.Equal("Renamed", (await (await alice.GetAsync($"{Api}/Workspace/{id}")).ReadAsync<Report>()).Name);
        // An unknown report id gives NotFound rather than Forbidden.
        Assert.Equal(HttpStatusCode.NotFound, (await alice.PutAsJsonAsync($"{Api}/{Guid.NewGuid()}", request)).StatusCode);
        // bob has no edit rights at Energy, so he can neither create there nor update a report
        // stored there.
        Assert.Equal(HttpStatusCode.Forbidden, (await host.Client("bob").PostAsJsonAsync(Api, request)).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await host.Client("bob").PutAsJsonAsync($"{Api}/{id}", request)).StatusCode);

        // carol may edit in Energy only: a report stored elsewhere stays out of her reach.
        await (await host.Client("carol").PutAsJsonAsync($"{Api}/{id}", request)).ReadAsync<ReportReference>();
        Assert.Equal(HttpStatusCode.Forbidden, (await host.Client("carol").PutAsJsonAsync($"{Api}/{await SaveAsync(Maintenance)}", request)).StatusCode);
    }

    [Fact]
    public async Task GetGivesTheReportWithItsTemplateAndTheNewParentsPath()
    {
        var id = await SaveAsync(Maintenance);

        // queryExpand=Template makes the response include the template's content, not just its id.
        var report = await (await alice.GetAsync($"{Api}/Workspace/{id}?queryExpand=Template")).ReadAsync<Report>();
        // A GET with a target parent id only previews the move: the returned report still has
        // Maintenance as its parent, next to the path of the proposed new parent.
        var moved = await (await alice.GetAsync($"{Api}/Workspace/{Energy}/{id}")).ReadAsync<ChangeParentReportResult>();

        Assert.Equal(Template, report.Template!.Content);
        Assert.Equal((Maintenance, "Workspace/Energy"), (moved.Report.ParentId, moved.NewParentPath));
        // The segment before the id must name a known scope; "Nowhere" gives NotFound.
        Assert.Equal(HttpStatusCode.NotFound, (await alice.GetAsync($"{Api}/Nowhere/{id}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await alice.GetAsync($"{Api}/Workspace/{Guid.NewGuid()}")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await host.Client("bob").GetAsync($"{Api}/Workspace/{id}")).StatusCode);
    }

    [Fact]
    public async Task HistoryIsNewestFirstAndBoundedByDates()
    {
        var id = await SaveAsync(Energy);
        await alice.PutAsJsonAsync($"{Api}/{id}", new ReportCreationRequest(Energy, "Second", 2, await TemplateFileAsync()));
        await alice.PutAsJsonAsync($"{Api}/{id}", new ReportCreationRequest(Energy, "Third", 2, await TemplateFileAsync()));
        async Task<List<ReportHistoryEntry>> History(string query) => await (await host.Client("bob").GetAsync($"{Api}/history/Workspace/{id}?take=10&{query}")).ReadAsync<List<ReportHistoryEntry>>();

        var all = await History("skip=0");
        // The fromDate and toDate bounds are both set to the middle entry's date, and both keep
        // that entry, so both bounds are inclusive.
        var from = (await History($"fromDate={all[1].Date:O}Z")).Select(e => e.Id);
        var to = (await History($"toDate={all[1].Date:O}Z")).Select(e => e.Id);

        // Entries come newest first: the two updates, then the creation, all made by alice.
        Assert.Equal(["Updated", "Updated", "Created"], all.Select(e => e.Action));
        Assert.All(all, e => Assert.Equal("alice", e.UserId));
        Assert.Equal([all[0].Id, all[1].Id], from);
        Assert.Equal([all[1].Id, all[2].Id], to);
        // skip=1 drops the newest entry, so the page starts at the middle entry.
        Assert.Equal([all[1].Id], (await History("skip=1")).Take(1).Select(e => e.Id));
    }

    [Fact]
    public async Task ListFiltersByNameAndTypeRecursesAndPagesWithTheTotal()
    {
        await SaveAsync(Workspace, "List-a", 1);
        var second = await SaveAsync(Energy, "List-b");
        await SaveAsync(Maintenance, "List-c");

        // The filter "list-" matches "List-a", so name matching ignores case; Children looks only
        // at direct children of Workspace, so List-a is the only match.
        var children = await ListAsync("Children", 0, new("list-"));
        // Descendants reaches all three reports; with skip 1 and take 1, the page holds List-b and
        // TotalCount is 3.
        var page = await ListAsync("Descendants", 1, new("LIST-"));
        // The type filter 2 drops List-a, which has type 1, so List-b and List-c remain and
        // TotalCount is 2.
        var weekly = await ListAsync("Descendants", 0, new("list-", 2));

        Assert.Equal(["List-a"], children.Items.Select(r => r.Name));
        Assert.Equal(1, children.TotalCount);
        Assert.Equal((second, 3), (page.Items.Single().Id, page.TotalCount));
        Assert.Equal(2, weekly.TotalCount);
    }

    [Fact]
    public async Task CloneCopiesTheFieldsAndDeleteRemovesTheReport()
    {
        var id = await SaveAsync(Energy);

        // The clone is created under Energy and has its own id, but the same name, parent, type
        // and template as the source.
        var clone = await (await alice.PostAsync($"{Api}/clone/Workspace/{Energy}/{id}", null)).ReadAsync<ReportReference>();
        var source = await (await alice.GetAsync($"{Api}/Workspace/{id}")).ReadAsync<Report>();
        var copy = await (await alice.GetAsync($"{Api}/Workspace/{clone.Id}")).ReadAsync<Report>();

        Assert.NotEqual(id, clone.Id);
        Assert.Equal((source.Name, source.ParentId, source.TypeId, source.TemplateId), (copy.Name, copy.ParentId, copy.TypeId, copy.TemplateId));
        Assert.Equal(HttpStatusCode.NoContent, (await alice.DeleteAsync($"{Api}/Workspace/{id}")).StatusCode);
        // A second delete of the same id gives NotFound, so deleting is not repeatable.
        Assert.Equal(HttpStatusCode.NotFound, (await alice.DeleteAsync($"{Api}/Workspace/{id}")).StatusCode);
    }

    [Fact]
    public async Task DownloadGivesTheTemplateFile()
    {
        var file = await TemplateFileAsync();

        // Download takes the attachment id, not a report id, and returns the raw bytes that were
        // uploaded.
        Assert.Equal(Template, await alice.GetByteArrayAsync($"{Api}/download/{file}"));
        Assert.Equal(HttpStatusCode.NotFound, (await alice.GetAsync($"{Api}/download/{Guid.NewGuid()}")).StatusCode);
    }

    [Fact]
    public async Task TypesAndDataFiltersAreListed()
    {
        var id = await SaveAsync(Workspace);

        var types = await (await alice.GetAsync("/api/em2s.reporting/types")).ReadAsync<List<ReportTypeResultModel>>();
        var filters = await (await alice.GetAsync($"/api/em2s.reporting/datafilter/Workspace/{id}")).ReadAsync<List<ReportDataFilter>>();

        Assert.Equal(["Daily", "Weekly", "Monthly"], types.Select(t => t.Name));
        // For a report under Workspace, the data filters are Energy and Maintenance, each given as
        // its id string and its name.
        Assert.Equal([new(Energy.ToString(), "Energy"), new(Maintenance.ToString(), "Maintenance")], filters);
    }

    [Fact]
    public async Task RenderFillsTheTemplateForThePeriodOfItsTypeAndLogsIt()
    {
        var id = await SaveAsync(Workspace, "Site");
        var execution = $"/api/em2s.reporting/execution/Workspace/{id}";

        // The weekly type puts 2026-12-20 in the week from 2026-12-14 to 2026-12-21; the file name
        // joins the report name with the period start, and Energy fills Report.Filter.
        var rendered = await alice.GetAsync($"{execution}?fileExtension=docx&date=2026-12-20T10:00:00Z&dataFilterId={Energy}");
        var latest = await alice.GetAsync($"{execution}/latest?fileExtension=docx");
        var logs = await (await alice.GetAsync($"/api/em2s.reporting/logs/{id}")).ReadAsync<List<ReportLog>>();

        Assert.Equal("Site 2026-12-14.docx", rendered.Content.Headers.ContentDisposition!.FileName);
        Assert.Equal(["Site|Weekly|Workspace|Energy|2026-12-14 00:00:00|2026-12-21 00:00:00"], Docx.Paragraphs(await rendered.Content.ReadAsByteArrayAsync()));
        // Without dataFilterId, the latest render fills both the path and the filter with
        // Workspace.
        Assert.Contains("|Workspace|Workspace|", Docx.Paragraphs(await latest.Content.ReadAsByteArrayAsync())[0]);
        // The later render, the latest one without a filter, comes first in the log, and its file
        // name also names the period starting 2026-12-14.
        Assert.Equal(["Rendered Site 2026-12-14.docx for Workspace", "Rendered Site 2026-12-14.docx for Energy"], logs.Select(l => l.Message));
        Assert.Equal(HttpStatusCode.Forbidden, (await host.Client("bob").GetAsync($"{execution}/latest?fileExtension=docx")).StatusCode);
    }

    [Fact]
    public async Task RenderRefusesAForeignDataFilterAndAnotherFormat()
    {
        var id = await SaveAsync(Workspace);
        var service = host.Service<IReportExecutionService>();

        // Meter1 is not among this report's data filters, and pdf is not an accepted format; both
        // are refused with ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => service.RenderLatestAsync("Workspace", id, "docx", Meter1.ToString()));
        await Assert.ThrowsAsync<ArgumentException>(() => service.RenderLatestAsync("Workspace", id, "pdf", null));
    }

    [Fact]
    public async Task RemoveOldLogEntriesKeepsTheRecentOnes()
    {
        // A fresh report id makes sure only the two entries seeded here are counted.
        var id = Guid.NewGuid();
        var db = host.Service<ReportingDbContext>();
        // The two entries are 31 and 29 days old, so the removal cutoff falls between them.
        db.AddRange(new ReportLog(Guid.NewGuid(), id, DateTime.UtcNow.AddDays(-31), "old"), new ReportLog(Guid.NewGuid(), id, DateTime.UtcNow.AddDays(-29), "recent"));
        await db.SaveChangesAsync();

        await alice.DeleteAsync("/api/em2s.reporting/logs/removeOld");

        Assert.Equal(["recent"], (await (await alice.GetAsync($"/api/em2s.reporting/logs/{id}")).ReadAsync<List<ReportLog>>()).Select(l => l.Message));
    }

    /// <summary>
    /// Each period starts at the start of the day, week (Monday) or month that holds the date and
    /// ends at the start of the next one. A date exactly at a period's start belongs to that
    /// period, and the monthly case rolls over into the next year.
    /// </summary>
    [Theory]
    [InlineData(1, "2026-12-20T10:00:00", "2026-12-20", "2026-12-21")]
    [InlineData(2, "2026-12-20T10:00:00", "2026-12-14", "2026-12-21")]
    [InlineData(2, "2026-12-14T00:00:00", "2026-12-14", "2026-12-21")]
    [InlineData(3, "2026-12-31T23:00:00", "2026-12-01", "2027-01-01")]
    public void ReportTypeGivesThePeriodThatHoldsTheDate(int typeId, string date, string start, string end)
    {
        var type = host.Service<IReportTypeService>().GetReportTypes().Single(t => t.Id == typeId);

        Assert.Equal((DateTime.Parse(start), DateTime.Parse(end)), type.GetPeriod(DateTime.Parse(date)));
    }
}
