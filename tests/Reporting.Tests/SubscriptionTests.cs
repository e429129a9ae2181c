/*
 * Tests the report subscription endpoints and the publisher task, which the tests run directly
 * with host.RunTask. A delivery shows up as files in outbox/{subscriber} under the factory's
 * folder, and the tests read those folders to see what was sent.
 */
using System.Net;
using System.Net.Http.Json;
using Lordetro.Em2s.Application.Reporting.Repository.Sql;
using Lordetro.Em2s.Application.Reporting.User;
using Microsoft.EntityFrameworkCore;
using static Reporting.Tests.ReportingHostFactory;

namespace Reporting.Tests;

public class SubscriptionTests(ReportingHostFactory host) : IClassFixture<ReportingHostFactory>
{
    private const string PublisherTask = "Report Subscriptions Publisher Task";

    /// <summary>
    /// Uploads a one-tag template as alice and creates a report for Energy. The typeId selects the
    /// report type; the default, 2, is the type the publisher test sees announced as Weekly.
    /// </summary>
    private async Task<Guid> ReportAsync(int typeId = 2)
    {
        var alice = host.Client();
        var file = await (await alice.PostAsJsonAsync("/api/em2s.reporting/attachments/t.docx", Convert.ToBase64String(Docx.Create(["<<[Report.Name]>>"])))).ReadAsync<ReportTemplateReference>();
        return (await (await alice.PostAsJsonAsync("/api/em2s.reporting/report", new ReportCreationRequest(Energy, "Energy weekly", typeId, file.Id))).ReadAsync<ReportReference>()).Id;
    }

    private string[] Outbox(string subscriber)
    {
        var folder = new DirectoryInfo(Path.Combine(host.Folder, "outbox", subscriber));
        // A missing folder means nothing was delivered to that subscriber, so the method returns
        // an empty array.
        return folder.Exists ? folder.GetFiles("*", SearchOption.AllDirectories).Select(f => f.Name).ToArray() : [];
    }

    [Fact]
    public async Task SubscribersManageTheirOwnSubscriptionsOnly()
    {
        var report = await ReportAsync();
        var (bob, alice) = (host.Client("bob"), host.Client());
        var api = $"/api/em2s.reporting/report/{report}/subscriptions";

        var subscription = await (await bob.PostAsJsonAsync(api, new ReportSubscriptionCreationRequest(report, "bob"))).ReadAsync<ReportSubscription>();

        // Here the route names the real report but the body names a new id, and the API answers
        // BadRequest.
        Assert.Equal(HttpStatusCode.BadRequest, (await bob.PostAsJsonAsync(api, new ReportSubscriptionCreationRequest(Guid.NewGuid(), "bob"))).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await bob.PostAsJsonAsync(api, new ReportSubscriptionCreationRequest(report, "alice"))).StatusCode);
        // alice may read bob's subscriptions, while bob may not read alice's and alice may not
        // delete bob's.
        Assert.Equal([subscription.Id], (await (await alice.GetAsync($"{api}?subscriber=bob")).ReadAsync<List<ReportSubscription>>()).Select(s => s.Id));
        Assert.Equal(HttpStatusCode.Forbidden, (await bob.GetAsync($"{api}?subscriber=alice")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await alice.DeleteAsync($"{api}/{subscription.Id}")).StatusCode);
        Assert.True(await (await bob.DeleteAsync($"{api}/{subscription.Id}")).ReadAsync<bool>());
        // Deleting again answers false rather than NotFound.
        Assert.False(await (await bob.DeleteAsync($"{api}/{subscription.Id}")).ReadAsync<bool>());
    }

    [Fact]
    public async Task PublisherTaskDeliversANewSubscriptionOnceWithinItsPeriod()
    {
        var report = await ReportAsync();
        await host.Client().PostAsJsonAsync($"/api/em2s.reporting/report/{report}/subscriptions", new ReportSubscriptionCreationRequest(report, "alice"));

        host.RunTask(PublisherTask);
        // The second run finds the subscription published within its period and sends nothing, so
        // exactly one message.txt exists.
        host.RunTask(PublisherTask);

        var message = Directory.GetFiles(Path.Combine(host.Folder, "outbox", "alice"), "message.txt", SearchOption.AllDirectories);
        Assert.Contains("The Weekly report \"Energy weekly\"", File.ReadAllText(Assert.Single(message)));
        // The date is the Monday of the current UTC week. (DayOfWeek + 6) % 7 counts the days
        // since Monday, so Sunday (0) steps back 6 days and Wednesday (3) steps back 2.
        Assert.Contains($"Energy weekly {DateTime.UtcNow.AddDays(-(((int)DateTime.UtcNow.DayOfWeek + 6) % 7)):yyyy-MM-dd}.docx", Outbox("alice"));
        Assert.Contains((await host.Service<IReportLogService>().GetLogsAsync(report)), l => l.Message.StartsWith("Published") && l.Message.EndsWith("to alice"));
    }

    [Fact]
    public async Task PublisherSendsTheDueSubscriptionsAndGoesOnPastAFailure()
    {
        var (daily, weekly, broken) = (await ReportAsync(1), await ReportAsync(2), await ReportAsync(3));
        var db = host.Service<ReportingDbContext>();
        // This writes straight to the database, pointing the broken report at a template id that
        // no attachment has, so its publication fails.
        await db.Reports.Where(r => r.Id == broken).ExecuteUpdateAsync(s => s.SetProperty(r => r.TemplateId, Guid.NewGuid()));
        ReportSubscription Subscription(Guid report, string subscriber, DateTime? lastPublishedAt) => new(Guid.NewGuid(), report, subscriber, DateTime.UtcNow, lastPublishedAt);
        // A null LastPublishedAt means the subscription was never sent. The one on daily,
        // published a day ago, is expected to be due again; the one published now is still inside
        // its period.
        db.AddRange(Subscription(broken, "failing", null), Subscription(weekly, "never-published", null),
            Subscription(daily, "period-ended", DateTime.UtcNow.AddDays(-1)), Subscription(weekly, "within-period", DateTime.UtcNow));
        await db.SaveChangesAsync();

        var progress = host.RunTask(PublisherTask);

        Assert.Empty(Outbox("failing"));
        Assert.NotEmpty(Outbox("never-published"));
        Assert.NotEmpty(Outbox("period-ended"));
        Assert.Empty(Outbox("within-period"));
        // Subscriptions from other tests share the database, so the check compares the last
        // reported total with the number of reports instead of a fixed count.
        Assert.Equal(progress.Count, progress[^1].Total);
        // Publishing stamps LastPublishedAt on the subscription it sent.
        Assert.NotNull((await db.ReportSubscriptions.SingleAsync(s => s.Subscriber == "never-published")).LastPublishedAt);
    }
}
