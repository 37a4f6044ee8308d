/*
 * Names a workflow instance by Id, with an Approved flag and an optional free-text comment.
 */
using System;

namespace FendaVio.Shared.Dtos
{
    public class ResumeWorkflowRequest
    {
        public Guid InstanceId { get; set; }
        public bool Approved { get; set; }
        public string? Comment { get; set; }
    }
}
