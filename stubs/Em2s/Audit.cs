// Stand-in for the EM2S platform's audit log: registered audit types, entries written to the host's log.
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using RallavikSystems.Em2s;
using Lordetro.Em2s.Application.BuildingBlocks.Modularity;
using Lordetro.Em2s.Application.Web.API.Identity;

namespace Lordetro.Em2s.Application.Audit;

public record AuditLogCategory(string Name, LocalizableString DisplayName)
{
    public static AuditLogCategory Create(string name, LocalizableString displayName) => new(name, displayName);
}

public record AuditLogActionDefinition(AuditLogCategory Category, string Name, LocalizableString DisplayName)
{
    public static AuditLogActionDefinition Create(AuditLogCategory category, string name, LocalizableString displayName) =>
        new(category, name, displayName);
}

public interface IAuditLogService
{
    Task LogForCurrentUserAsync(AuditLogActionDefinition definition, params string[] args);
}

public class AuditOptions(IServiceCollection services)
{
    public void RegisterAuditLogType(AuditLogActionDefinition definition) => services.AddSingleton(definition);
}

public static class AuditFeatureExtensions
{
    public static void Audit(this RuntimeFeatures features, Action<AuditOptions> configure)
    {
        configure(new AuditOptions(features.Services));
        features.Services.AddScoped<IAuditLogService, AuditLogService>();
    }
}

internal class AuditLogService(IEnumerable<AuditLogActionDefinition> registered, IIdentityService identity, ILogger<AuditLogService> logger) : IAuditLogService
{
    public Task LogForCurrentUserAsync(AuditLogActionDefinition definition, params string[] args)
    {
        if (!registered.Contains(definition))
        {
            throw new InvalidOperationException($"Audit log type {definition.Category.Name}.{definition.Name} is not registered");
        }

        logger.LogInformation("Audit {Category} {Action} by {User}: {Args}", definition.Category.Name, definition.Name, identity.CurrentUserId, string.Join(", ", args));
        return Task.CompletedTask;
    }
}
