// Stand-in for the EM2S platform's authorization: users and their grants per node from the host's settings
// (Em2s:Users:<userId>:<nodeId>: [grants]); a grant held at a node holds below it too.
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using FendaVia.Em2s.Hierarchies;
using Lordetro.Em2s.Application.Web.API.Identity;

namespace Lordetro.Em2s.Application.Authorization;

public interface IAuthorizationChecker
{
    Task<bool> HasGrantAsync(string grant, Guid nodeId);
}

public interface IAuthorizationConfigurationContext
{
    void RegisterGrant(string grant);
}

public class GrantRegistry : IAuthorizationConfigurationContext
{
    private readonly HashSet<string> grants = [];

    public void RegisterGrant(string grant) => grants.Add(grant);

    public bool IsRegistered(string grant) => grants.Contains(grant);
}

// Answers 403 unless the current user holds the grant at some node.
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = true)]
public class GrantAttribute(string grant) : Attribute, IAuthorizationFilter
{
    public string Grant { get; } = grant;

    public void OnAuthorization(AuthorizationFilterContext context)
    {
        var checker = context.HttpContext.RequestServices.GetRequiredService<AuthorizationChecker>();
        if (!checker.GrantedNodes(Grant).Any())
        {
            context.Result = new ForbidResult();
        }
    }
}

public class AuthorizationChecker(IConfiguration configuration, IIdentityService identity, IHierarchyService hierarchies, GrantRegistry registry) : IAuthorizationChecker
{
    public IEnumerable<Guid> GrantedNodes(string grant) =>
        !registry.IsRegistered(grant) || identity.CurrentUserId is not { } user ? [] :
            configuration.GetSection($"Em2s:Users:{user}").GetChildren()
                .Where(node => node.Get<string[]>()?.Contains(grant) == true)
                .Select(node => Guid.Parse(node.Key));

    public Task<bool> HasGrantAsync(string grant, Guid nodeId)
    {
        var granted = GrantedNodes(grant).ToHashSet();
        return Task.FromResult(hierarchies.GetDefinitions().Any(h => hierarchies.GetAncestry(h, nodeId).Any(n => granted.Contains(n.Id))));
    }
}
