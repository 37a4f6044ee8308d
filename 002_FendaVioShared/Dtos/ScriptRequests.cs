/*
 * Records carry a script with a model of named values and optional nested UI string maps, and its
 * result with a success flag and error.
 */
using System.Collections.Generic;

namespace FendaVio.Shared.Dtos
{
    /// <summary>
    /// UI defaults to null when it is left out.
    /// </summary>
    public record ScriptRequest(
        string Script,
        Dictionary<string, object?> Model,
        Dictionary<string, Dictionary<string, string>>? UI = null);

    public record ScriptResponse(
        Dictionary<string, object?> Model,
        Dictionary<string, Dictionary<string, string>>? UI,
        bool Success,
        string? Error);

    public record ValidateScriptRequest(string Script);
    public record ValidateScriptResponse(bool Success, string? Error);
}
