// Stand-in for the EM2S platform: the module base class and the contexts that the host hands to its hooks.
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Lordetro.Em2s.Application.Authorization;

namespace Lordetro.Em2s.Application.BuildingBlocks.Modularity;

public record RuntimeFeatures(IServiceCollection Services, IConfiguration Configuration);

public class RuntimeInitializationContext(IServiceCollection services, IConfiguration configuration)
{
    public IServiceCollection Services { get; } = services;

    public IConfiguration Configuration { get; } = configuration;

    public RuntimeFeatures Features { get; } = new(services, configuration);
}

public class InfrastructureInitializationContext(IServiceCollection services, IConfiguration configuration)
{
    public IServiceCollection Services { get; } = services;

    public IConfiguration Configuration { get; } = configuration;
}

public abstract class ModuleBase
{
    public void Initialize(RuntimeInitializationContext context) => OnInitialize(context);

    public void InitializeInfrastructure(InfrastructureInitializationContext context) => OnInitializeInfrastructure(context);

    public void ConfigureMvc(IMvcBuilder builder) => OnConfigureMvc(builder);

    public void ConfigureAuthorization(IAuthorizationConfigurationContext context) => OnConfigureAuthorization(context);

    protected virtual void OnInitialize(RuntimeInitializationContext context)
    {
    }

    protected virtual void OnInitializeInfrastructure(InfrastructureInitializationContext context)
    {
    }

    protected virtual void OnConfigureMvc(IMvcBuilder builder)
    {
    }

    protected virtual void OnConfigureAuthorization(IAuthorizationConfigurationContext context)
    {
    }
}
