namespace Lordetro.Em2s.Application.Reporting.Dynamic
{
    /// <summary>
	/// Dto con los datos de un tipo de entidad, para falicitar la generación dinámica de informes.
    /// </summary>
	/// <param name="Code">Código del tipo de entidad.</param>
	/// <param name="DisplayName">Nombre descriptivo del tipo de entidad.</param>
    public record DynamicReportEntityTypeDto(string Code, string DisplayName);
}
