using FendaVio.Shared.Interfaces;

namespace FendaVio.Shared.Models
{
    /// <summary>
    /// Members are numbered implicitly, so reordering them changes each member's integer value.
    /// </summary>
    public enum ApplicationType
    {
        External,        // URL-based external app
        WorkflowLinked,  // Linked to a workflow process
        BuiltIn          // Built-in app
    }
}
