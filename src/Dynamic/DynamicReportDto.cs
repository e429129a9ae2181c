namespace Lordetro.Em2s.Application.Reporting.Dynamic
{
    /// <summary>
    /// Dto de datos de un informe dinámico.
    /// </summary>
    public record DynamicReportDto
    {
        /// <summary>
        /// Id de la entidad.
        /// </summary>
        public Guid Id { get; init; }

        /// <summary>
        /// Nombre del informe.
        /// </summary>
        public string Name { get; init; } = null!;

        /// <summary>
        /// Descripción del informe.
        /// </summary>
        public string? Description { get; init; }

        /// <summary>
        /// Id del nodo de jerarquía donde está contenida la entidad.
        /// </summary>
        public Guid HierarchyNodeId { get; init; }

        /// <summary>
        /// Ruta de la entidad en la jerarquía.
        /// </summary>
        public string HierarchyNodePath { get; init; } = null!;

        /// <summary>
        /// Código de tipo de entidad a la que se aplica el informe.
        /// </summary>
        public string EntityType { get; init; } = null!;

        /// <summary>
        /// Descripción descriptiva del tipo de entidad a la que se aplica el informe.
        /// </summary>
        public string EntityTypeDisplayName { get; init; } = null!;

        /// <summary>
        /// Indica si el informe es de consulta o edición.
        /// </summary>
        public bool CanEdit { get; init; }
    } 
}
