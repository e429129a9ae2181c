using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using FendaVia.Em2s;
using Lordetro.Em2s.Application.Authorization;
using System.ComponentModel.DataAnnotations;

namespace Lordetro.Em2s.Application.Reporting.Dynamic
{
    /// <summary>
    /// Controller para la generación gráfica y descarga de informes dinámicos.
    /// </summary>
    [ApiController()]
    [Route("api/em2s.reporting/dynamic-report-generation")]
    [ApiExplorerSettings(GroupName = ApiGroupNames.ReportingV2)]
    [Grant("GenerateDynamicReports")]
    public class DynamicReportGenerationController : ControllerBase
    {
        private readonly IDynamicReportService reportService;
        private readonly IDynamicReportEntityProvider entityProvider;
        private readonly IDynamicReportGenerationService reportGenerationService;
        private readonly IAuthorizationChecker authorizationChecker;

        public DynamicReportGenerationController
        (
            IDynamicReportService reportService,
            IDynamicReportEntityProvider entityProvider,
            IDynamicReportGenerationService reportGenerationService,
            IAuthorizationChecker authorizationChecker
        )
        {
            this.reportService = reportService;
            this.entityProvider = entityProvider;
            this.reportGenerationService = reportGenerationService;
            this.authorizationChecker = authorizationChecker;
        }

        /// <summary>
        /// Generar el informe por Id indicado, en el formato y para la entidad y periodo de tiempo indicados.
        /// </summary>
        /// <param name="queryDto">Entrada con los datos para la generación del informe.</param>
        /// <param name="cancellationToken">Token de cancelación de la tarea.</param>
        /// <returns>Respuesta con el documento.</returns>
        [HttpPost()]
        [ProducesResponseType(typeof(FileResult), StatusCodes.Status200OK)]
        public async Task<IActionResult> Generate(DynamicReportGenerationQueryDto queryDto, CancellationToken cancellationToken = default)
        {
            // Consultar el informe de entrada.
            var report = await reportService.GetAsync(queryDto.ReportId.GetValueOrDefault(), cancellationToken);
            // A missing ReportId becomes Guid.Empty through GetValueOrDefault, so whether that
            // yields NotFound depends on what the service returns for that id.
            if (report is null)
            {
                return NotFound();
            }

            // This endpoint checks no report-level permission itself; access rests on the class
            // grant and the entity check in InternalGenerateAsync.
            return await InternalGenerateAsync(report, queryDto, cancellationToken);
        }

        /// <summary>
        /// Generar el informe con los datos de entrada indicados.
        /// </summary>
        /// <param name="queryDto">Entrada con los datos para la generación del informe.</param>
        /// <param name="cancellationToken">Token de cancelación de la tarea.</param>
        /// <returns>Respuesta con el documento.</returns>
        [HttpPost("test")]
        [ProducesResponseType(typeof(FileResult), StatusCodes.Status200OK)]
        public async Task<IActionResult> GenerateTest(DynamicReportTestGenerationQueryDto queryDto, CancellationToken cancellationToken = default)
        {
            // Crear el informe de entrada a partir de los datos de entrada.
            var report = new DynamicReport()
            {
                Name = queryDto.Report.Name,
                HierarchyNodeId = queryDto.Report.HierarchyNodeId.GetValueOrDefault(),
                EntityType = queryDto.Report.EntityType,
                Template = queryDto.Report.Template!,
            };

            // Comprobar que el usuario actual pueda modificar informes bajo el nodo de jerarquía del informe de entrada.
            if (!await authorizationChecker.CanEditDynamicReportsAsync(report.HierarchyNodeId))
            {
                // Testing an unsaved template needs edit rights on its node, not just generate
                // rights, since the caller supplies the template content.
                return Forbid();
            }

            // The test report is never stored; it exists only for this request.
            return await InternalGenerateAsync(report, queryDto, cancellationToken);
        }

        /// <summary>
        /// Generar el informe 
        /// </summary>
        /// <param name="report">Informe de entrada.</param>
        /// <param name="queryDto">Entrada con los datos para la generación del informe.</param>
        /// <param name="cancellationToken">Token de cancelación de la tarea.</param>
        /// <returns>Respuesta con el documento.</returns>
        private async Task<IActionResult> InternalGenerateAsync(DynamicReport report, DynamicReportGenerationQueryBaseDto queryDto, CancellationToken cancellationToken = default)
        {
            // Preparar la consulta para localizar la entidad de entrada.
            var entityQuery = new DynamicReportEntityProviderSingleQuery()
            {
                ParentHierarchyNodeId = report.HierarchyNodeId,
                EntityType = report.EntityType,
                EntityHierarchyNodeId = queryDto.EntityId ?? default,
            };

            // Consultar la entidad de entrada.
            var entityNode = await entityProvider.GetAsync(entityQuery, cancellationToken);

            // Comprobar que el usuario actual pueda generar informes bajo el nodo de jerarquía de la entidad de entrada.
            if (entityNode is null || !await authorizationChecker.CanGenerateDynamicReportsAsync(entityQuery.EntityHierarchyNodeId))
            {
                // A missing entity and a denied entity both return Forbid, so the response never
                // shows whether an entity exists under a node the user cannot use. A null EntityId
                // becomes Guid.Empty and is checked the same way.
                return Forbid();
            }

            // Preparar los datos de entrada para la generación del informe.
            var generationQuery = new DynamicReportGenerationQuery()
            {
                Report = report,
                EntityNode = entityNode,
                Period = new DynamicReportGenerationPeriod
                (
                    // Al venir del visor, estos datos ya vendrán redondeadas a segundos, pero se deja el 
                    // redondeo por si se usara el endpoint desde otro lado.
                    DateTimeHelper.RoundToSeconds(queryDto.Period.StartTime),
                    DateTimeHelper.RoundToSeconds(queryDto.Period.ApplicationTime),
                    DateTimeHelper.RoundToSeconds(queryDto.Period.EndTime)
                ),
                Format = queryDto.FileFormat.GetValueOrDefault(),
            };

            // Generar el nombre que se usaría en la descarga del archivo. 
            var fileName = await reportGenerationService.GenerateFileNameAsync(generationQuery, cancellationToken);

            // The stream is not disposed here because FileStreamResult disposes it after writing
            // the response.
            var ms = new MemoryStream();

            // Generar el informe.
            await reportGenerationService.GenerateAsync(generationQuery, ms, cancellationToken);

            // Generation leaves the position at the end; without this rewind the download would be
            // empty.
            ms.Position = 0;

            // Rellenar la respuesta a partir de los datos generados.
            var result = new FileStreamResult(ms, "application/octet-stream")
            {
                FileDownloadName = fileName,
            };

            // The content type is generic, so the browser relies on the extension in
            // FileDownloadName to pick the format.
            return result;
        }
    }
}
