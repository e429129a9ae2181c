// Stand-in for the EM2S platform: runtime basics (localized strings, clock, scoped calls, task contracts).
using System.Resources;
using Microsoft.Extensions.DependencyInjection;

namespace RallavikSystems.Em2s
{
    public sealed class LocalizableString
    {
        private readonly Func<string> text;

        private LocalizableString(Func<string> text) => this.text = text;

        public static LocalizableString FromResource(Type resourceType, string name) =>
            new(() => new ResourceManager(resourceType.FullName!, resourceType.Assembly).GetString(name) ?? name);

        public static LocalizableString FromResource(Func<string> text) => new(text);

        public override string ToString() => text();
    }

    public static class AsyncHelper
    {
        public static void RunSynchronously(Func<Task> task) => Task.Run(task).GetAwaiter().GetResult();

        public static T RunSynchronously<T>(Func<Task<T>> task) => Task.Run(task).GetAwaiter().GetResult();
    }
}

namespace RallavikSystems.Em2s.Core
{
    public enum TaskPriority
    {
        Low,
        Normal,
        High
    }
}

namespace RallavikSystems.Em2s.Runtime
{
    public interface ITimeService
    {
        DateTime GetCurrentUtcTime();
    }

    public interface IRootServiceProvider
    {
        void RunUnderServiceScope<T1, T2>(Action<T1, T2> action) where T1 : notnull where T2 : notnull;

        Task RunUnderServiceScopeAsync<T>(Func<T, Task> action) where T : notnull;
    }
}

namespace RallavikSystems.Em2s.Services
{
    using RallavikSystems.Em2s.Runtime;

    public class TimeService : ITimeService
    {
        public DateTime GetCurrentUtcTime() => DateTime.UtcNow;
    }

    public class RootServiceProvider(IServiceScopeFactory scopeFactory) : IRootServiceProvider
    {
        public void RunUnderServiceScope<T1, T2>(Action<T1, T2> action) where T1 : notnull where T2 : notnull
        {
            using var scope = scopeFactory.CreateScope();
            action(scope.ServiceProvider.GetRequiredService<T1>(), scope.ServiceProvider.GetRequiredService<T2>());
        }

        public async Task RunUnderServiceScopeAsync<T>(Func<T, Task> action) where T : notnull
        {
            await using var scope = scopeFactory.CreateAsyncScope();
            await action(scope.ServiceProvider.GetRequiredService<T>());
        }
    }
}

namespace RallavikSystems.Em2s.Execution
{
    public interface ITaskWorkflow
    {
        void Execute(ITaskExecutionContext context);
    }

    public interface ITaskProgress
    {
        void Report(int current, int total);
    }

    public interface ITaskApplication
    {
        T GetService<T>() where T : notnull;
    }

    public interface ITaskExecutionContext : ITaskApplication
    {
        ITaskApplication Application { get; }

        ITaskProgress Progress { get; }

        CancellationToken CancellationToken { get; }
    }
}
