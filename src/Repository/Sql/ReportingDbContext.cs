using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Lordetro.Em2s.Application.BuildingBlocks.Modularity;
using Lordetro.Em2s.Application.Reporting.Dynamic;

namespace Lordetro.Em2s.Application.Reporting.Repository.Sql;

public class ReportingDbContext(DbContextOptions<ReportingDbContext> options) : DbContext(options)
{
    public DbSet<DynamicReport> DynamicReports => Set<DynamicReport>();
}

public static class ReportingDatabaseInfrastructure
{
    public static void ConfigureReportingDatabaseInfrastructure(this InfrastructureInitializationContext context)
    {
        context.Services.AddDbContext<ReportingDbContext>((services, options) => options
            .UseSqlite(services.GetRequiredService<IConfiguration>().GetConnectionString("Reporting"))
            .UseQueryTrackingBehavior(QueryTrackingBehavior.NoTracking));
        context.Services.AddHostedService<ReportingDatabaseCreator>();
    }

    private class ReportingDatabaseCreator(IServiceScopeFactory scopeFactory) : IHostedService
    {
        public async Task StartAsync(CancellationToken cancellationToken)
        {
            await using var scope = scopeFactory.CreateAsyncScope();
            await scope.ServiceProvider.GetRequiredService<ReportingDbContext>().Database.EnsureCreatedAsync(cancellationToken);
        }

        public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    }
}
