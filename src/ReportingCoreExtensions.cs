using Microsoft.Extensions.DependencyInjection;
using Lordetro.Em2s.Application.BuildingBlocks.Modularity;

namespace Lordetro.Em2s.Application.Reporting;

public static class ReportingCoreExtensions
{
    public static void AddReportingCore(this RuntimeInitializationContext context)
    {
        var services = context.Services;
        services.Configure<ReportOptions>(context.Configuration.GetSection(ReportOptions.SectionName));
    }
}
