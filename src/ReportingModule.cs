/*
 * Wires the reporting feature into the application during module initialization. It sets the
 * Aspose licenses and adds the reporting core services. It then registers an OpenAPI document, two
 * scheduled tasks, two audit actions, embedded notification templates and three named
 * dynamic-report data sources. Separate overrides set up the reporting database infrastructure,
 * expose this assembly's controllers to MVC and apply reporting authorization rules.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Microsoft.Extensions.DependencyInjection;
using RallavikSystems.Em2s;
using RallavikSystems.Em2s.Core;
using RallavikSystems.Em2s.Execution;
using RallavikSystems.Em2s.Runtime;
using RallavikSystems.Em2s.Services;
using Lordetro.Em2s.Application.AsposeLicense;
using Lordetro.Em2s.Application.Audit;
using Lordetro.Em2s.Application.Authorization;
using Lordetro.Em2s.Application.BuildingBlocks.Modularity;
using Lordetro.Em2s.Application.Infrastructure;
using Lordetro.Em2s.Application.Notification;
using Lordetro.Em2s.Application.OpenApi;
using Lordetro.Em2s.Application.Reporting.Dynamic;
using Lordetro.Em2s.Application.Reporting.Repository.Sql;
using Lordetro.Em2s.Application.Reporting.User;
using Lordetro.Em2s.Application.Reporting.User.Subscription.Notification;
using Lordetro.Em2s.Application.Scheduler;

namespace Lordetro.Em2s.Application.Reporting;

[ExcludeFromCodeCoverage]
public class ReportingModule : ModuleBase
{
    /// <summary>
    /// Fixed GUIDs give each scheduled task a stable identity through WithUniqueId, so the same
    /// task is identified the same way on every startup.
    /// </summary>
    public static readonly Guid ReportOrphanAttachmentFilePurgeTaskId = new("8d23cd75-c3cf-4c1f-aab4-0dcbab72b4e1");
    private static readonly Guid ReportSubscriptionsPublisherTaskId = new("a2a99d81-0124-49c4-88bc-aac0cbb6fb5a");

    protected override void OnInitialize(RuntimeInitializationContext context)
    {
        // Base initialization runs first, before any reporting-specific registration.
        base.OnInitialize(context);

        // Aspose licensing
        AsposeLicense.AsposeLicense.SetAsposeLicense();
        AsposeWordsLicense.SetAsposeLicense();

        context.AddReportingCore();

        context.Features.Infrastructure(options =>
        {
            options.ConfigureOpenApi(openApiOptions =>
            {
                // Groups the reporting controllers, which are tagged with
                // ApiGroupNames.ReportingV2, into their own OpenAPI document.
                openApiOptions.AddScopedOpenApiDocument<ReportingModule>(ApiGroupNames.ReportingV2, "EM2S Reporting");
            });
        });

        context.Features.Scheduler(options =>
        {
            options.RegisterTasks(taskContext =>
            {
                // ReportSubscriptionsPublisherTask is a task that publishes scheduled reports to subscribed users.
                var taskOptions = new SchedulerConfiguration
                {
                    Enable = true,
                    Triggers =
                    {
                        new ScheduledTaskTriggerConfiguration
                        {
                            // Runs the publisher every five minutes.
                            Period = new MinuteRecurringPeriodConfiguration { Value = MinuteRecurringPeriodValue.EveryFiveMinutes }
                        }
                    }
                }.BuildOptions();
                taskOptions.WithUniqueId(ReportSubscriptionsPublisherTaskId);
                // Without this, a publication run lasting over five minutes could overlap the next
                // triggered run.
                taskOptions.AllowConcurrentExecution = false;
                // Publishes once at startup instead of waiting for the first five-minute trigger.
                taskOptions.RunImmediatelyAfterStartup = true;

                var taskDefinition = LocalizableString.FromResource(typeof(ReportingUIResources), nameof(ReportingUIResources.ReportSubscriptionsPublisherTask));
                // The factory ignores its argument and creates a new task instance for each call.
                taskContext.RegisterTask(taskDefinition, _ => new ReportPublicationTask(), taskOptions);
            });
        });

        context.Features.Audit(options =>
        {
            // Only the two actions are registered here; their category comes along through each
            // definition.
            options.RegisterAuditLogType(ReportAuditLogDefinitions.ReportSubscribed);
            options.RegisterAuditLogType(ReportAuditLogDefinitions.ReportUnsubscribed);
        });

        context.Features.Notifications(options =>
        {
            // Notification templates are read from embedded resources under this namespace prefix
            // in this assembly.
            options.RegisterNotificationTemplateEmbeddedFiles<ReportingModule>("Lordetro.Em2s.Application.Reporting.NotificationTemplates");
        });

        context.Features.DynamicReport(options =>
        {
            // Dynamic reports refer to these factories by the keys "Report", "Entity" and "Query".
            options.RegisterDataSourceFactory<ReportContextDataSourceFactory>("Report");
            options.RegisterDataSourceFactory<SelectedEntityDataSourceFactory>("Entity");
            options.RegisterDataSourceFactory<QueryDataSourceFactory>("Query");
        });

        context.Features.Scheduler(options =>
        {
            options.RegisterTasks(taskContext =>
            {
                // ReportOrphanAttachmentFilePurgeTask is a task that purges orphan report template attachment files.
                var taskOptions = new SchedulerConfiguration
                {
                    Enable = true,
                    Triggers =
                    {
                        new ScheduledTaskTriggerConfiguration
                        {
                            // Daily trigger using the default settings of
                            // DailyRecurringPeriodConfiguration.
                            Period = new DailyRecurringPeriodConfiguration()
                        }
                    }
                }.BuildOptions();
                taskOptions.WithUniqueId(ReportOrphanAttachmentFilePurgeTaskId);
                taskOptions.AllowConcurrentExecution = false;
                taskOptions.RunImmediatelyAfterStartup = true;
                // Low priority, since purging old files is background housekeeping next to
                // publication.
                taskOptions.Priority = TaskPriority.Low;

                var taskDefinition = LocalizableString.FromResource(typeof(ReportingUIResources), nameof(ReportingUIResources.ReportPurgeOrphanAttachmentFileTask));
                taskContext.RegisterTask(taskDefinition, _ => new ReportOrphanAttachmentFilePurgeTask(), taskOptions);
            });
        });
    }

    protected override void OnInitializeInfrastructure(InfrastructureInitializationContext context)
    {
        base.OnInitializeInfrastructure(context);
        context.ConfigureReportingDatabaseInfrastructure();
    }

    protected override void OnConfigureMvc(IMvcBuilder builder)
    {
        base.OnConfigureMvc(builder);
        // Adds this assembly so MVC discovers its controllers, such as ReportAttachmentController.
        builder.AddApplicationPart(typeof(ReportingModule).Assembly);
    }

    protected override void OnConfigureAuthorization(IAuthorizationConfigurationContext context)
    {
        // Authorization rules for reporting are set up entirely by
        // ConfigureReportingAuthorization.
        context.ConfigureReportingAuthorization();
    }
}
