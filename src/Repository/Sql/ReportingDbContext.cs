/*
 * Maps the reporting records to a SQLite database through Entity Framework Core and creates the
 * schema at startup. Queries are untracked by default, so records read from the context are not
 * watched for changes. Writes go through Add, Update or UpsertAsync followed by SaveChangesAsync,
 * or through ExecuteDeleteAsync straight to the database.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Lordetro.Em2s.Application.BuildingBlocks.Modularity;
using Lordetro.Em2s.Application.Reporting.Dynamic;
using Lordetro.Em2s.Application.Reporting.User;

namespace Lordetro.Em2s.Application.Reporting.Repository.Sql;

public class ReportingDbContext(DbContextOptions<ReportingDbContext> options) : DbContext(options)
{
    public DbSet<DynamicReport> DynamicReports => Set<DynamicReport>();

    public DbSet<Report> Reports => Set<Report>();

    public DbSet<ReportHistoryEntry> ReportHistoryEntries => Set<ReportHistoryEntry>();

    public DbSet<ReportLog> ReportLogs => Set<ReportLog>();

    public DbSet<ReportSubscription> ReportSubscriptions => Set<ReportSubscription>();

    public DbSet<ReportTemplateAttachment> ReportTemplateAttachments => Set<ReportTemplateAttachment>();

    public DbSet<ReportTemplateLibraryCategory> ReportTemplateLibraryCategories => Set<ReportTemplateLibraryCategory>();

    public DbSet<ReportTemplateLibrary> ReportTemplateLibraries => Set<ReportTemplateLibrary>();

    // Inserts the row, or replaces the one with that id.
    public async Task<T> UpsertAsync<T>(T entity, Guid id, CancellationToken cancellationToken) where T : class
    {
        // EF.Property reads the column by name, so every entity passed here must map a Guid
        // property called Id.
        if (await Set<T>().AnyAsync(e => EF.Property<Guid>(e, "Id") == id, cancellationToken))
        {
            // Update marks every property modified, so the whole stored row is overwritten with
            // the given values.
            Update(entity);
        }
        else
        {
            Add(entity);
        }

        // Also saves anything added to the context before the call, such as the history entry
        // ReportService adds, within the same save.
        await SaveChangesAsync(cancellationToken);
        return entity;
    }

    /// <summary>
    /// Template is loaded on demand from the attachments table, so it is kept out of the Report
    /// mapping.
    /// </summary>
    protected override void OnModelCreating(ModelBuilder modelBuilder) => modelBuilder.Entity<Report>().Ignore(r => r.Template);
}

public static class ReportingDatabaseInfrastructure
{
    public static void ConfigureReportingDatabaseInfrastructure(this InfrastructureInitializationContext context)
    {
        // NoTracking is why services change records read from here with 'with' copies and then
        // call Update on them.
        context.Services.AddDbContext<ReportingDbContext>((services, options) => options
            .UseSqlite(services.GetRequiredService<IConfiguration>().GetConnectionString("Reporting"))
            .UseQueryTrackingBehavior(QueryTrackingBehavior.NoTracking));
        context.Services.AddHostedService<ReportingDatabaseCreator>();
    }

    private class ReportingDatabaseCreator(IServiceScopeFactory scopeFactory) : IHostedService
    {
        public async Task StartAsync(CancellationToken cancellationToken)
        {
            // A scope is created because the context is scoped while a hosted service is resolved
            // from the root provider.
            await using var scope = scopeFactory.CreateAsyncScope();
            // EnsureCreated builds the tables only when the database has none, so it does not add
            // tables for entity types to an existing database.
            await scope.ServiceProvider.GetRequiredService<ReportingDbContext>().Database.EnsureCreatedAsync(cancellationToken);
        }

        public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    }
}
