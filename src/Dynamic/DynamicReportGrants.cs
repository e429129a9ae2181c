/*
 * Names the two grants that guard dynamic reports, and adds checker extensions that ask whether
 * that grant is held at a given hierarchy node.
 */
using Lordetro.Em2s.Application.Authorization;

namespace Lordetro.Em2s.Application.Reporting.Dynamic;

public static class DynamicReportGrants
{
    public const string GenerateDynamicReports = nameof(GenerateDynamicReports);
    public const string EditDynamicReports = nameof(EditDynamicReports);

    public static Task<bool> CanGenerateDynamicReportsAsync(this IAuthorizationChecker checker, Guid nodeId) => checker.HasGrantAsync(GenerateDynamicReports, nodeId);

    public static Task<bool> CanEditDynamicReportsAsync(this IAuthorizationChecker checker, Guid nodeId) => checker.HasGrantAsync(EditDynamicReports, nodeId);
}
