/*
 * Defines one internal string constant naming a reporting group.
 */
namespace Lordetro.Em2s.Application.Reporting
{
    internal static class ApiGroupNames
    {
        /// <summary>
        /// A const, so its value is copied into each referencing assembly.
        /// </summary>
        public const string ReportingV2 = "em2s.reporting.v2";
    }
}
