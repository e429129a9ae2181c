/*
 * Names the three workspace report grants and gives one-line helpers that ask a checker whether
 * the current user holds each at a node. ConfigureReportingAuthorization registers those three
 * plus the two dynamic report grants. Registration matters because AuthorizationChecker yields no
 * granted nodes for a grant missing from the GrantRegistry.
 */
using Lordetro.Em2s.Application.Authorization;

namespace Lordetro.Em2s.Application.Reporting;

public static class WorkspaceGrants
{
    /// <summary>
    /// nameof makes each value equal to its own name, e.g. "ListReports", so the string checked
    /// must match exactly.
    /// </summary>
    public const string ListReports = nameof(ListReports);
    public const string GenerateReports = nameof(GenerateReports);
    public const string EditReports = nameof(EditReports);
}

public static class ReportingAuthorizationCheckerHelper
{
    public static Task<bool> CanListReportsAsync(IAuthorizationChecker checker, Guid nodeId) => checker.HasGrantAsync(WorkspaceGrants.ListReports, nodeId);

    public static Task<bool> CanGenerateReportsAsync(IAuthorizationChecker checker, Guid nodeId) => checker.HasGrantAsync(WorkspaceGrants.GenerateReports, nodeId);

    public static Task<bool> CanEditReportsAsync(IAuthorizationChecker checker, Guid nodeId) => checker.HasGrantAsync(WorkspaceGrants.EditReports, nodeId);

    public static void ConfigureReportingAuthorization(this IAuthorizationConfigurationContext context)
    {
        context.RegisterGrant(WorkspaceGrants.ListReports);
        context.RegisterGrant(WorkspaceGrants.GenerateReports);
        context.RegisterGrant(WorkspaceGrants.EditReports);
        context.RegisterGrant(Dynamic.DynamicReportGrants.GenerateDynamicReports);
        context.RegisterGrant(Dynamic.DynamicReportGrants.EditDynamicReports);
    }
}
