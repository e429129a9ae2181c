namespace Lordetro.Em2s.Application.Reporting.Dynamic
{
    /// <summary>
	/// Dto con los datos de una entidad, para falicitar la generación dinámica de informes.
    /// </summary>
	/// <param name="Id">Id de la entidad.</param>
	/// <param name="Name">Nombre de la entidad.</param>
    public record DynamicReportEntityDto(Guid Id, string Name);
}
