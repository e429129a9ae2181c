/*
 * Runs the dynamic report endpoints end to end over HTTP against the shared host. Reports are
 * created as the default client, then listed, read, replaced, deleted, browsed for entities and
 * generated into docx files. The class fixture gives all tests one host and one database, so
 * reports made by other tests stay visible; assertions therefore look for specific ids instead of
 * counting. The tests expect bob to list and update at BuildingA but to be refused at BuildingB.
 */
using System.Net;
using System.Net.Http.Json;
using Lordetro.Em2s.Application.Reporting.Dynamic;
using static Reporting.Tests.ReportingHostFactory;

namespace Reporting.Tests;

public class DynamicReportTests(ReportingHostFactory host) : IClassFixture<ReportingHostFactory>
{
    private const string Api = "/api/em2s.reporting/dynamic-report";

    // The second paragraph's tag is split across runs, as Word does.
    private static readonly byte[] Template = Docx.Create(
        ["<<[Report.Name]>> for <<[Entity.Name]>> from <<[Query.StartTime]>>"],
        ["<<[Rep", "ort.Descr", "iption]>> <<[Unknown.Name]>>"]);

    /// <summary>
    /// Builds the edit body for a Meter report at the given node. A null template falls back to the
    /// shared Template, while an empty array is passed through; that is how
    /// CreateRefusesAnEmptyTemplate sends no content.
    /// </summary>
    private static DynamicReportEditDto Edit(Guid node, string name = "Consumption", byte[]? template = null) =>
        new() { Name = name, Description = "Monthly", HierarchyNodeId = node, EntityType = "Meter", Template = template ?? Template };

    /// <summary>
    /// ReadAsync fails the test unless the post succeeded, so callers always get a stored report
    /// with its Id.
    /// </summary>
    private async Task<DynamicReportDto> CreateAsync(Guid node, string name = "Consumption") =>
        await (await host.Client().PostAsJsonAsync(Api, Edit(node, name))).ReadAsync<DynamicReportDto>();

    /// <summary>
    /// The generation tests expect the first value to fill Query.StartTime and the second value's
    /// day to appear in the output file name.
    /// </summary>
    private static readonly DynamicReportGenerationPeriodDto Period = new(new DateTime(2026, 1, 1), new DateTime(2026, 1, 15, 10, 0, 0), new DateTime(2026, 2, 1));

    [Fact]
    public async Task ListHoldsTheReportsAtTheNodeAndItsAncestorsOnly()
    {
        var atPlant = await CreateAsync(Plant, "Plant-wide");
        var atSibling = await CreateAsync(BuildingB, "Building B only");

        // This is queried as bob, so the listed Plant report carries CanEdit false. The report at
        // the sibling BuildingB is left out.
        var reports = await (await host.Client("bob").GetAsync($"{Api}?hierarchyNodeId={BuildingA}")).ReadAsync<List<DynamicReportDto>>();

        var listed = Assert.Single(reports, r => r.Id == atPlant.Id);
        Assert.Equal(("Plant", "Energy meter", false), (listed.HierarchyNodePath, listed.EntityTypeDisplayName, listed.CanEdit));
        Assert.DoesNotContain(reports, r => r.Id == atSibling.Id);
        Assert.Equal(HttpStatusCode.Forbidden, (await host.Client("bob").GetAsync($"{Api}?hierarchyNodeId={BuildingB}")).StatusCode);
    }

    [Fact]
    public async Task GetAndTemplateDownloadAnswerForAStoredReportOnly()
    {
        var report = await CreateAsync(BuildingA);

        // The node path joins the node names from the root down with '/'.
        Assert.Equal("Plant/Building A", (await (await host.Client().GetAsync($"{Api}/{report.Id}")).ReadAsync<DynamicReportDto>()).HierarchyNodePath);
        var template = await host.Client().GetAsync($"{Api}/{report.Id}/template");
        // The download name is the report name followed by "Template.docx", and the bytes come
        // back unchanged.
        Assert.Equal("ConsumptionTemplate.docx", template.Content.Headers.ContentDisposition!.FileName);
        Assert.Equal(Template, await template.Content.ReadAsByteArrayAsync());
        Assert.Equal(HttpStatusCode.NotFound, (await host.Client().GetAsync($"{Api}/{Guid.NewGuid()}")).StatusCode);
    }

    [Fact]
    public async Task CreateRefusesAnEmptyTemplate()
    {
        var response = await host.Client().PostAsJsonAsync(Api, Edit(Plant, template: []));

        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        Assert.Contains("Report template is required.", await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task UpdateReplacesTheReportButRefusesAMoveWhereTheUserMayNotEdit()
    {
        var report = await CreateAsync(BuildingA);

        // Sending a null Template keeps the stored one, which the later download checks against
        // the original bytes.
        var updated = await (await host.Client("bob").PutAsJsonAsync($"{Api}/{report.Id}", Edit(BuildingA, "Renamed") with { Template = null })).ReadAsync<DynamicReportDto>();
        // Moving the report to BuildingB as bob is refused, though the same user may change it
        // while it stays at BuildingA.
        var moved = await host.Client("bob").PutAsJsonAsync($"{Api}/{report.Id}", Edit(BuildingB));

        Assert.Equal((report.Id, "Renamed"), (updated.Id, updated.Name));
        Assert.Equal(Template, await host.Client("bob").GetByteArrayAsync($"{Api}/{report.Id}/template"));
        Assert.Equal(HttpStatusCode.Forbidden, moved.StatusCode);
    }

    [Fact]
    public async Task DeleteRemovesTheReport()
    {
        var report = await CreateAsync(Plant);

        Assert.True(await (await host.Client().DeleteAsync($"{Api}/{report.Id}")).ReadAsync<bool>());
        Assert.Equal(HttpStatusCode.NotFound, (await host.Client().GetAsync($"{Api}/{report.Id}")).StatusCode);
    }

    [Fact]
    public async Task EntitySelectorGivesTheAllowedTypesAndTheEntitiesOfATypeUnderANode()
    {
        const string selector = "/api/em2s.reporting/dynamic-report-entity-selector";

        var types = await (await host.Client().GetAsync($"{selector}/allowed-types")).ReadAsync<List<DynamicReportEntityTypeDto>>();
        var entities = await (await host.Client().GetAsync($"{selector}?hierarchyNodeId={BuildingA}&entityType=Meter")).ReadAsync<List<DynamicReportEntityDto>>();

        Assert.Equal([new("Building", "Building"), new("Meter", "Energy meter")], types);
        // Meter3 is not among these, which is why the generation test expects it to be refused for
        // a report at BuildingA.
        Assert.Equal(["Meter 1", "Meter 2"], entities.Select(e => e.Name));
    }

    [Fact]
    public async Task GenerateFillsTheStoredReportsTemplateForAnEntityUnderItsNode()
    {
        var report = await CreateAsync(BuildingA);
        const string generation = "/api/em2s.reporting/dynamic-report-generation";

        var response = await host.Client().PostAsJsonAsync(generation, new { ReportId = report.Id, EntityId = Meter1, FileFormat = DynamicReportFormat.Docx, Period });

        // The file name is built as report name, entity name and the period's day, joined by " -
        // ".
        Assert.Equal("Consumption - Meter 1 - 2026-01-15.docx", response.Content.Headers.ContentDisposition!.FileName);
        // The second paragraph shows that a tag split across runs is still replaced, while a tag
        // naming an unknown object is left as written.
        Assert.Equal(["Consumption for Meter 1 from 2026-01-01 00:00:00", "Monthly <<[Unknown.Name]>>"], Docx.Paragraphs(await response.Content.ReadAsByteArrayAsync()));
        // Both an entity outside the report's node and the node itself are refused as the entity
        // to report on.
        foreach (var outside in new[] { Meter3, BuildingA })
        {
            var refused = await host.Client().PostAsJsonAsync(generation, new { ReportId = report.Id, EntityId = outside, FileFormat = DynamicReportFormat.Docx, Period });
            Assert.Equal(HttpStatusCode.Forbidden, refused.StatusCode);
        }
    }

    [Fact]
    public async Task GenerateTestFillsAnUnsavedReportAndNeedsEditRightsAtItsNode()
    {
        const string test = "/api/em2s.reporting/dynamic-report-generation/test";

        // The test endpoint takes the whole edit body instead of a report id, so nothing has to be
        // saved first.
        var response = await host.Client().PostAsJsonAsync(test, new { Report = Edit(BuildingA, "Draft"), EntityId = Meter1, FileFormat = DynamicReportFormat.Docx, Period });
        var refused = await host.Client("bob").PostAsJsonAsync(test, new { Report = Edit(BuildingB, "Draft"), EntityId = Meter3, FileFormat = DynamicReportFormat.Docx, Period });

        Assert.StartsWith("Draft for Meter 1", Docx.Paragraphs(await response.Content.ReadAsByteArrayAsync())[0]);
        Assert.Equal(HttpStatusCode.Forbidden, refused.StatusCode);
    }
}
