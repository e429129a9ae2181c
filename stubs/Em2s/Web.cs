// Stand-in for the EM2S platform's web API helpers and its sign-in: the current user is the request's X-User header.
using System.Security.Claims;
using System.Text.Encodings.Web;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Lordetro.Em2s.Application.Web.API
{
    public static class ControllerExtensions
    {
        public static ActionResult<T> OkTyped<T>(this ControllerBase controller, T value) => controller.Ok(value);
    }
}

namespace Lordetro.Em2s.Application.Web.API.Identity
{
    public interface IIdentityService
    {
        string? CurrentUserId { get; }
    }

    public class IdentityService(IHttpContextAccessor accessor) : IIdentityService
    {
        public string? CurrentUserId => accessor.HttpContext?.User.Identity?.Name;
    }

    public class XUserAuthenticationHandler(IOptionsMonitor<AuthenticationSchemeOptions> options, ILoggerFactory logger, UrlEncoder encoder)
        : AuthenticationHandler<AuthenticationSchemeOptions>(options, logger, encoder)
    {
        public const string SchemeName = "X-User";

        protected override Task<AuthenticateResult> HandleAuthenticateAsync()
        {
            if (Request.Headers[SchemeName].FirstOrDefault() is not { Length: > 0 } user)
            {
                return Task.FromResult(AuthenticateResult.NoResult());
            }

            var principal = new ClaimsPrincipal(new ClaimsIdentity([new Claim(ClaimTypes.Name, user)], SchemeName));
            return Task.FromResult(AuthenticateResult.Success(new AuthenticationTicket(principal, SchemeName)));
        }
    }
}
