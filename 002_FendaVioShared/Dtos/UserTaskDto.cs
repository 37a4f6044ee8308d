/*
 * Carries one user task along with optional data copied from its parent workflow instance for
 * binding.
 */
using System;
using System.Collections.Generic;

namespace FendaVio.Shared.Dtos
{
    public class UserTaskDto
    {
        public Guid Id { get; set; }
        public Guid WorkflowInstanceId { get; set; }
        public string Description { get; set; } = string.Empty;
        public string AssignedTo { get; set; } = string.Empty;
        /// <summary>
        /// Status is a free-form string, so this type does not restrict its values.
        /// </summary>
        public string Status { get; set; } = string.Empty;
        public DateTime CreatedAt { get; set; }

        // Parent Workflow Info for Data Binds
        public string? ContextDataJson { get; set; }
        public string? DefinitionName { get; set; }
        public DateTime? InstanceStartedAt { get; set; }
        public string? NodeId { get; set; }
        /// <summary>
        /// Nullable, so callers must handle a missing list as well as an empty one.
        /// </summary>
        public List<string>? AvailableOptions { get; set; }
    }
}
