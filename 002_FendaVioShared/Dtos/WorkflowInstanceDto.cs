/*
 * Summarises a workflow instance: definition name, current step, status and timing.
 */
using System;

namespace FendaVio.Shared.Dtos
{
    public class WorkflowInstanceDto
    {
        public Guid Id { get; set; }
        public string DefinitionName { get; set; } = string.Empty;
        public string CurrentStep { get; set; } = string.Empty;
        public string Status { get; set; } = string.Empty;
        public DateTime StartedAt { get; set; }
        /// <summary>
        /// CompletedAt, CurrentAssignee and CurrentStepStartedAt are nullable, so each may be
        /// absent.
        /// </summary>
        public DateTime? CompletedAt { get; set; }
        public string? CurrentAssignee { get; set; }
        public DateTime? CurrentStepStartedAt { get; set; }
    }
}
