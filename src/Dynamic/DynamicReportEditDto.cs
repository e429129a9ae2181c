using System.ComponentModel.DataAnnotations;

namespace Lordetro.Em2s.Application.Reporting.Dynamic
{
    /// <summary>
    /// Dto de datos de un informe dinámico.
    /// </summary>
    public record DynamicReportEditDto
    {
        /// <summary>
        /// Nombre o título que se muestra al usuario.
        /// </summary>
        [Required]
        public string Name { get; init; } = null!;

        /// <summary>
        /// Descripción o resumen añadida por el usuario.
        /// </summary>
        public string? Description { get; init; }

        /// <summary>
        /// Id del nodo de jerarquía que aloja este informe.
        /// </summary>
        [Required]
        public Guid? HierarchyNodeId { get; init; }

        /// <summary>
        /// El tipo de entidad a la que se aplica este informe.
        /// </summary>
        [Required]
        public string EntityType { get; init; } = null!;

        /// <summary>
        /// El documento con la plantilla de diseño del informe.
        /// </summary>
        public byte[]? Template { get; init; }
    } 
}
