/*
 * Checks the module's OpenAPI document, and checks that the template list is refused both to bob
 * and to a client with no user.
 */
using System.Net;

namespace Reporting.Tests;

public class HostTests(ReportingHostFactory host) : IClassFixture<ReportingHostFactory>
{
    [Fact]
    public async Task HostServesTheModulesOpenApiDocument()
    {
        var document = await host.Client().GetStringAsync("/swagger/em2s.reporting.v2/swagger.json");

        Assert.Contains("\"title\": \"EM2S Reporting\"", document);
        Assert.Contains("/api/em2s.reporting/dynamic-report-generation", document);
        Assert.Contains("/api/em2s.reporting/report/{reportId}/subscriptions", document);
    }

    [Theory]
    [InlineData("bob")]
    [InlineData(null)]
    public async Task GrantAttributeRefusesAUserWithoutTheGrant(string? user)
    {
        // A null user leaves out the X-User header, yet the expected status is still Forbidden
        // rather than Unauthorized.
        var response = await host.Client(user).GetAsync("/api/em2s.reporting/template/list");

        Assert.Equal(HttpStatusCode.Forbidden, response.StatusCode);
    }
}
