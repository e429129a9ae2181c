using System.Collections.ObjectModel;

namespace Lordetro.Em2s.Application.Reporting.User;

public interface IReportDataFilterService
{
    Task<ReadOnlyCollection<IReportDataFilter>> GetReportDataFilters(string hierarchyName, Guid reportId, CancellationToken cancellationToken = default);
}
