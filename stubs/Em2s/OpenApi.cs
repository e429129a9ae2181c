// Stand-in for the EM2S platform's infrastructure feature: each module's OpenAPI document is a Swashbuckle document.
using Microsoft.Extensions.DependencyInjection;
using Microsoft.OpenApi;
using Lordetro.Em2s.Application.BuildingBlocks.Modularity;
using Lordetro.Em2s.Application.OpenApi;

namespace Lordetro.Em2s.Application.OpenApi
{
    public class OpenApiOptions(IServiceCollection services)
    {
        // The document holds the actions whose GroupName is its name; it is served at /swagger/{name}/swagger.json.
        public void AddScopedOpenApiDocument<T>(string name, string title) =>
            services.AddSwaggerGen(o =>
            {
                o.SwaggerDoc(name, new OpenApiInfo { Title = title, Version = typeof(T).Assembly.GetName().Version?.ToString() });
                o.DocInclusionPredicate((document, api) => api.GroupName == document);
            });
    }
}

namespace Lordetro.Em2s.Application.Infrastructure
{
    public class InfrastructureOptions(IServiceCollection services)
    {
        public void ConfigureOpenApi(Action<OpenApiOptions> configure) => configure(new OpenApiOptions(services));
    }

    public static class InfrastructureFeatureExtensions
    {
        public static void Infrastructure(this RuntimeFeatures features, Action<InfrastructureOptions> configure) =>
            configure(new InfrastructureOptions(features.Services));
    }
}
