// Stand-in for the EM2S platform's scheduler: runs each registered task at start when asked, then every period.
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using RallavikSystems.Em2s;
using RallavikSystems.Em2s.Core;
using RallavikSystems.Em2s.Execution;
using Lordetro.Em2s.Application.BuildingBlocks.Modularity;

namespace Lordetro.Em2s.Application.Scheduler;

public enum MinuteRecurringPeriodValue
{
    EveryMinute = 1,
    EveryFiveMinutes = 5,
    EveryFifteenMinutes = 15
}

public abstract class RecurringPeriodConfiguration
{
    public abstract TimeSpan Interval { get; }
}

public class MinuteRecurringPeriodConfiguration : RecurringPeriodConfiguration
{
    public MinuteRecurringPeriodValue Value { get; set; }

    public override TimeSpan Interval => TimeSpan.FromMinutes((int)Value);
}

public class DailyRecurringPeriodConfiguration : RecurringPeriodConfiguration
{
    public override TimeSpan Interval => TimeSpan.FromDays(1);
}

public class ScheduledTaskTriggerConfiguration
{
    public RecurringPeriodConfiguration Period { get; set; } = null!;
}

public class SchedulerConfiguration
{
    public bool Enable { get; set; }

    public List<ScheduledTaskTriggerConfiguration> Triggers { get; } = [];

    public ScheduledTaskOptions BuildOptions() => new(Enable, Triggers.Select(t => t.Period.Interval).ToList());
}

public class ScheduledTaskOptions(bool enabled, IReadOnlyList<TimeSpan> intervals)
{
    public bool Enabled { get; } = enabled;

    public IReadOnlyList<TimeSpan> Intervals { get; } = intervals;

    public Guid UniqueId { get; private set; }

    public bool AllowConcurrentExecution { get; set; } = true;

    public bool RunImmediatelyAfterStartup { get; set; }

    public TaskPriority Priority { get; set; } = TaskPriority.Normal;

    public void WithUniqueId(Guid id) => UniqueId = id;
}

public record ScheduledTask(LocalizableString Name, Func<IServiceProvider, ITaskWorkflow> Factory, ScheduledTaskOptions Options);

public class TaskRegistrationContext(IServiceCollection services)
{
    public void RegisterTask(LocalizableString name, Func<IServiceProvider, ITaskWorkflow> factory, ScheduledTaskOptions options) =>
        services.AddSingleton(new ScheduledTask(name, factory, options));
}

public class SchedulerOptions(IServiceCollection services)
{
    public void RegisterTasks(Action<TaskRegistrationContext> register) => register(new TaskRegistrationContext(services));
}

public static class SchedulerFeatureExtensions
{
    public static void Scheduler(this RuntimeFeatures features, Action<SchedulerOptions> configure)
    {
        configure(new SchedulerOptions(features.Services));
        features.Services.AddHostedService<TaskScheduler>();
    }
}

internal class TaskScheduler(IEnumerable<ScheduledTask> tasks, IServiceProvider services, IConfiguration configuration, IHostApplicationLifetime lifetime, ILogger<TaskScheduler> logger) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // The tests turn it off with Em2s:Scheduler:Enabled=false and run the registered tasks themselves.
        if (!configuration.GetValue("Em2s:Scheduler:Enabled", true))
        {
            return;
        }

        var started = new TaskCompletionSource();
        using (lifetime.ApplicationStarted.Register(() => started.TrySetResult()))
        {
            await started.Task.WaitAsync(stoppingToken);
        }

        await Task.WhenAll(tasks.Where(t => t.Options.Enabled)
            .OrderByDescending(t => t.Options.Priority)
            .Select(t => RunAsync(t, stoppingToken)));
    }

    private async Task RunAsync(ScheduledTask task, CancellationToken stoppingToken)
    {
        var period = task.Options.Intervals.DefaultIfEmpty(TimeSpan.FromDays(1)).Min();
        if (!task.Options.RunImmediatelyAfterStartup)
        {
            await Task.Delay(period, stoppingToken);
        }

        while (!stoppingToken.IsCancellationRequested)
        {
            var run = Task.Run(() => Run(task, stoppingToken), stoppingToken);
            if (!task.Options.AllowConcurrentExecution)
            {
                await run;
            }

            await Task.Delay(period, stoppingToken);
        }
    }

    private void Run(ScheduledTask task, CancellationToken cancellationToken)
    {
        logger.LogInformation("Running scheduled task {Task} ({TaskId})", task.Name, task.Options.UniqueId);
        try
        {
            task.Factory(services).Execute(new TaskExecutionContext(services, logger, task.Name.ToString(), cancellationToken));
            logger.LogInformation("Scheduled task {Task} finished", task.Name);
        }
        catch (Exception e)
        {
            logger.LogError(e, "Scheduled task {Task} failed", task.Name);
        }
    }

    private class TaskExecutionContext(IServiceProvider services, ILogger logger, string name, CancellationToken cancellationToken) : ITaskExecutionContext, ITaskProgress
    {
        public ITaskApplication Application => this;

        public ITaskProgress Progress => this;

        public CancellationToken CancellationToken => cancellationToken;

        public T GetService<T>() where T : notnull => services.GetRequiredService<T>();

        public void Report(int current, int total) => logger.LogInformation("Scheduled task {Task}: {Current} of {Total}", name, current, total);
    }
}
