using Microsoft.AspNetCore.Mvc;
using FendaVia.Em2s.Hierarchies;
using Lordetro.Em2s.Application.Authorization;
using System.ComponentModel.DataAnnotations;

namespace Lordetro.Em2s.Application.Reporting.Dynamic
{
    /// <summary>
    /// Controller para la consulta de entidades para falicitar la generación dinámica de informes.
    /// </summary>
    [ApiController()]
    [Route("api/em2s.reporting/dynamic-report-entity-selector")]
    [ApiExplorerSettings(GroupName = ApiGroupNames.ReportingV2)]
    [Grant("GenerateDynamicReports")]
    public class DynamicReportEntitySelectorController : ControllerBase
    {
        private readonly IDynamicReportEntityProvider entityProvider;
        private readonly IAuthorizationChecker authorizationChecker;

        public DynamicReportEntitySelectorController(IDynamicReportEntityProvider entityProvider, IAuthorizationChecker authorizationChecker)
        {
            this.entityProvider = entityProvider;
            this.authorizationChecker = authorizationChecker;
        }

        /// <summary>
        /// Only the class-level grant applies here; allowed types do not depend on any hierarchy
        /// node.
        /// </summary>
        [HttpGet("allowed-types")]
        public async Task<IReadOnlyCollection<DynamicReportEntityTypeDto>> GetAllowedTypes()
        {
            // Consultar los tipos posibles de entidades.
            var allowedTypes = await entityProvider.GetAllowedTypesAsync();

            // Proyectar el resultado en los DTOs de salida del endpoint.
            var result = allowedTypes
                .Select(entityType => new DynamicReportEntityTypeDto(entityType.Code, entityType.DisplayName))
                .ToList();

            return result;
        }

        [HttpGet()]
        public async Task<ActionResult<IReadOnlyCollection<DynamicReportEntityDto>>> FindEntities
        (
            [Required] Guid hierarchyNodeId,
            [Required] string entityType
        )
        {
            // Comprobar que el usuario actual puede generar informes bajo el nodo de jerarquía correspondiente.
            if (!await authorizationChecker.CanGenerateDynamicReportsAsync(hierarchyNodeId))
            {
                return Forbid();
            }

            // Consultar las entidades bajo el nodo de jerarquía.
            var query = new DynamicReportEntityProviderQuery()
            {
                ParentHierarchyNodeId = hierarchyNodeId,
                EntityType = entityType,
            };
            // Entities are looked up only after the permission check above, so a user without
            // rights under the node learns nothing about what it contains.
            var entities = await entityProvider.GetAllAsync(query);

            // Proyectar el resultado en los DTOs de salida del endpoint.
            var result = entities
                .Select(node => new DynamicReportEntityDto(node.Id, node.Name))
                .Distinct()
                .ToList();

            // Distinct compares the record DTOs by value, so only entries with the same Id and the
            // same Name collapse into one; an Id listed under two names still appears twice.
            return result;
        }
    } 
}
