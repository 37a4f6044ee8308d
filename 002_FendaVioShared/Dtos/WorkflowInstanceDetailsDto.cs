/*
 * Extends the instance summary with the definition and the context data, both held as JSON
 * strings.
 */
namespace FendaVio.Shared.Dtos
{
    public class WorkflowInstanceDetailsDto : WorkflowInstanceDto
    {
        public string DefinitionJson { get; set; } = string.Empty;
        public string ContextDataJson { get; set; } = string.Empty;
    }
}
