/*
 * Body for finishing a task: an approve flag, optional outcome and comment, the user's email and
 * roles, and optional named value updates.
 */
using System.Collections.Generic;

namespace FendaVio.Shared.Dtos
{
    public class TaskCompletionRequest
    {
        public bool Approved { get; set; }
        public string? Outcome { get; set; }
        public string? Comment { get; set; }
        public string? UserEmail { get; set; }
        public string[]? UserRoles { get; set; }
        public Dictionary<string, object?>? Updates { get; set; }
    }
}
