/*
 * Boots the Program host in memory once per test class through IClassFixture. It hands out clients
 * that sign in with the X-User header, resolves services from new scopes and runs scheduled tasks
 * on the calling thread. Its settings put the database and the outbox in a folder owned by this
 * instance, which the tests read to see delivered files.
 */
using System.Net.Http.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using RallavikSystems.Em2s.Execution;
using Lordetro.Em2s.Application.Scheduler;

namespace Reporting.Tests;

// The host of stubs/Em2s.Host with a fresh database file and outbox per test class, and the scheduler off.
public class ReportingHostFactory : WebApplicationFactory<Program>
{
    /// <summary>
    /// The tests rely on the host knowing these ids; for example, Plant's node path is asserted as
    /// "Plant".
    /// </summary>
    public static readonly Guid Plant = Guid.Parse("10000000-0000-0000-0000-000000000001");
    public static readonly Guid BuildingA = Guid.Parse("10000000-0000-0000-0000-000000000002");
    public static readonly Guid BuildingB = Guid.Parse("10000000-0000-0000-0000-000000000003");
    public static readonly Guid Meter1 = Guid.Parse("10000000-0000-0000-0000-000000000004");
    public static readonly Guid Meter3 = Guid.Parse("10000000-0000-0000-0000-000000000006");
    public static readonly Guid Workspace = Guid.Parse("20000000-0000-0000-0000-000000000001");
    public static readonly Guid Energy = Guid.Parse("20000000-0000-0000-0000-000000000002");
    public static readonly Guid Maintenance = Guid.Parse("20000000-0000-0000-0000-000000000003");

    /// <summary>
    /// CreateTempSubdirectory makes a new, uniquely named folder for each factory instance, and
    /// nothing here deletes it.
    /// </summary>
    public string Folder { get; } = Directory.CreateTempSubdirectory("reporting-tests").FullName;

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.UseSetting("ConnectionStrings:Reporting", $"Data Source={Path.Combine(Folder, "reporting.db")};Pooling=False");
        builder.UseSetting("Em2s:Outbox", Path.Combine(Folder, "outbox"));
        // With the background scheduler off, tasks run only when a test calls RunTask, so the test
        // controls when they run.
        builder.UseSetting("Em2s:Scheduler:Enabled", "false");
        // Gives carol the EditReports grant for the Energy id; the trailing 0 is the index in the
        // configuration list.
        builder.UseSetting($"Em2s:Users:carol:{Energy}:0", "EditReports");
    }

    public HttpClient Client(string? user = "alice")
    {
        var client = CreateClient();
        if (user != null)
        {
            client.DefaultRequestHeaders.Add("X-User", user);
        }

        return client;
    }

    public T Service<T>() where T : notnull
    {
        // The scope is never disposed, so the returned service, such as a DbContext, stays usable.
        // Each call gets its own scope and so its own instance.
        var scope = Services.CreateScope();
        return scope.ServiceProvider.GetRequiredService<T>();
    }

    // Runs a task as the module registered it with the scheduler; returns its progress reports.
    public List<(int Current, int Total)> RunTask(string name)
    {
        var context = new TaskContext(Services);
        // Single throws unless exactly one registered task has that name. The factory gets the
        // root provider, and the task runs to completion before this method returns.
        Services.GetServices<ScheduledTask>().Single(t => t.Name.ToString() == name).Factory(Services).Execute(context);
        return context.Reports;
    }

    private class TaskContext(IServiceProvider services) : ITaskExecutionContext, ITaskProgress
    {
        public List<(int, int)> Reports { get; } = [];

        public ITaskApplication Application => this;

        public ITaskProgress Progress => this;

        public CancellationToken CancellationToken => CancellationToken.None;

        public T GetService<T>() where T : notnull => services.GetRequiredService<T>();

        public void Report(int current, int total) => Reports.Add((current, total));
    }
}

public static class HttpExtensions
{
    public static async Task<T> ReadAsync<T>(this HttpResponseMessage response)
    {
        // When this fails, the status code and the response body go into the assertion message, so
        // a refused call shows the server's answer.
        Assert.True(response.IsSuccessStatusCode, $"{(int)response.StatusCode}: {await response.Content.ReadAsStringAsync()}");
        return (await response.Content.ReadFromJsonAsync<T>())!;
    }
}
