// Stand-in for the EM2S platform's notifications and its mail server: each message is written, with its
// attachment, into the folder of the setting Em2s:Outbox.
using System.Reflection;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Lordetro.Em2s.Application.BuildingBlocks.Modularity;

namespace Lordetro.Em2s.Application.Notification;

public record NotificationTemplateSource(Assembly Assembly, string Prefix);

public interface INotificationService
{
    Task SendAsync(string templateName, string recipientUserId, IReadOnlyDictionary<string, string> values, string attachmentName, byte[] attachment, CancellationToken cancellationToken = default);
}

public class NotificationOptions(IServiceCollection services)
{
    public void RegisterNotificationTemplateEmbeddedFiles<T>(string prefix) =>
        services.AddSingleton(new NotificationTemplateSource(typeof(T).Assembly, prefix));
}

public static class NotificationFeatureExtensions
{
    public static void Notifications(this RuntimeFeatures features, Action<NotificationOptions> configure)
    {
        configure(new NotificationOptions(features.Services));
        features.Services.AddScoped<INotificationService, OutboxNotificationService>();
    }
}

internal class OutboxNotificationService(IEnumerable<NotificationTemplateSource> sources, IConfiguration configuration) : INotificationService
{
    public async Task SendAsync(string templateName, string recipientUserId, IReadOnlyDictionary<string, string> values, string attachmentName, byte[] attachment, CancellationToken cancellationToken = default)
    {
        var (source, resource) = sources
            .SelectMany(s => s.Assembly.GetManifestResourceNames().Select(r => (s, r)))
            .FirstOrDefault(x => x.r.StartsWith($"{x.s.Prefix}.{templateName}."));
        if (resource is null)
        {
            throw new InvalidOperationException($"Notification template {templateName} not found");
        }

        using var reader = new StreamReader(source.Assembly.GetManifestResourceStream(resource)!);
        var body = await reader.ReadToEndAsync(cancellationToken);
        body = values.Aggregate(body, (text, value) => text.Replace("{{" + value.Key + "}}", value.Value));

        var folder = Path.Combine(configuration["Em2s:Outbox"] ?? "outbox", recipientUserId);
        var name = $"{DateTime.UtcNow:yyyyMMddHHmmssfff}-{Guid.NewGuid():N}";
        Directory.CreateDirectory(Path.Combine(folder, name));
        await File.WriteAllTextAsync(Path.Combine(folder, name, "message.txt"), $"To: {recipientUserId}\n{body}", cancellationToken);
        await File.WriteAllBytesAsync(Path.Combine(folder, name, attachmentName), attachment, cancellationToken);
    }
}
