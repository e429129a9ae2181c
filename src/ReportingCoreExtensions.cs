/*
 * Registers the core reporting services for the runtime. It binds ReportOptions to its
 * configuration section and adds each service as scoped, so the services used within one scope
 * share a single ReportingDbContext and its change tracker.
 */
using Microsoft.Extensions.DependencyInjection;
using Lordetro.Em2s.Application.BuildingBlocks.Modularity;
using Lordetro.Em2s.Application.Reporting.Dynamic;
using Lordetro.Em2s.Application.Reporting.User;

namespace Lordetro.Em2s.Application.Reporting;

public static class ReportingCoreExtensions
{
    public static void AddReportingCore(this RuntimeInitializationContext context)
    {
        var services = context.Services;
        // Binding happens when the options value is first read, and a missing section leaves the
        // defaults set in ReportOptions.
        services.Configure<ReportOptions>(context.Configuration.GetSection(ReportOptions.SectionName));
        services.AddScoped<IDynamicReportService, DynamicReportService>();
        services.AddScoped<IDynamicReportEntityProvider, DynamicReportEntityProvider>();
        // Uses the data source registrations added through the DynamicReport feature options; with
        // none, templates are filled from an empty dictionary and every tag stays as written.
        services.AddScoped<IDynamicReportGenerationService, DynamicReportGenerationService>();
        services.AddScoped<IReportAttachmentService, ReportAttachmentService>();
        services.AddScoped<IReportTemplateLibraryCategoryService, ReportTemplateLibraryCategoryService>();
        services.AddScoped<IReportTemplateLibraryService, ReportTemplateLibraryService>();
        services.AddScoped<IReportService, ReportService>();
        services.AddScoped<IReportTypeService, ReportTypeService>();
        services.AddScoped<IReportDataFilterService, ReportDataFilterService>();
        services.AddScoped<IReportExecutionService, ReportExecutionService>();
        services.AddScoped<IReportLogService, ReportLogService>();
        services.AddScoped<IReportSubscriptionService, ReportSubscriptionService>();
        services.AddScoped<IReportPublisher, ReportPublisher>();
    }
}
