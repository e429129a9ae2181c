// Stand-in for the EM2S platform's start: loads ReportingModule, runs its four hooks, serves its controllers
// on 127.0.0.1 (port from the setting Em2s:Port) and runs its scheduled tasks.
using FendaVia.Em2s.Hierarchies;
using FendaVia.Em2s.Metadata;
using Lordetro.Em2s.Application.Authorization;
using Lordetro.Em2s.Application.BuildingBlocks.Modularity;
using Lordetro.Em2s.Application.Reporting;
using Lordetro.Em2s.Application.Web.API.Identity;
using RallavikSystems.Em2s.Runtime;
using RallavikSystems.Em2s.Services;

var builder = WebApplication.CreateBuilder(args);
builder.WebHost.UseUrls($"http://127.0.0.1:{builder.Configuration["Em2s:Port"] ?? "5080"}");

var services = builder.Services;
services.AddHttpContextAccessor();
services.AddAuthentication(XUserAuthenticationHandler.SchemeName)
    .AddScheme<Microsoft.AspNetCore.Authentication.AuthenticationSchemeOptions, XUserAuthenticationHandler>(XUserAuthenticationHandler.SchemeName, null);
services.AddSingleton<ITimeService, TimeService>();
services.AddSingleton<IRootServiceProvider, RootServiceProvider>();
services.AddSingleton<IHierarchyService, HierarchyService>();
services.AddSingleton<IModelMetadata, ModelMetadata>();
services.AddScoped<IIdentityService, IdentityService>();
services.AddScoped<AuthorizationChecker>();
services.AddScoped<IAuthorizationChecker>(sp => sp.GetRequiredService<AuthorizationChecker>());

var module = new ReportingModule();
module.Initialize(new RuntimeInitializationContext(services, builder.Configuration));
module.InitializeInfrastructure(new InfrastructureInitializationContext(services, builder.Configuration));
// Query parameters such as dataFilterId are optional unless marked required.
module.ConfigureMvc(services.AddControllers(o => o.SuppressImplicitRequiredAttributeForNonNullableReferenceTypes = true));
var grants = new GrantRegistry();
module.ConfigureAuthorization(grants);
services.AddSingleton(grants);

var app = builder.Build();
app.UseAuthentication();
app.UseSwagger();
app.MapControllers();
app.Run();

public partial class Program;
