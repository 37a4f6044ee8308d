/*
 * Plain data carriers for one AI prompt exchange. The request holds the prompt text, the model
 * name, optional provider connection settings, earlier chat messages and attached files. The
 * response carries back a single reply string.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;
using FendaVio.Shared.Models;

namespace FendaVio.Shared.Dtos;

public class AiPromptResponse
{
    public string Response { get; set; } = string.Empty;
}

public class AiPromptRequest
{
    public string Prompt { get; set; } = string.Empty;
    public string Model { get; set; } = string.Empty;
    public string? Provider { get; set; }
    public string? BaseUrl { get; set; }
    public string? ApiKey { get; set; }
    public string? ContextUrl { get; set; }
    public List<AiChatMessage>? ChatHistory { get; set; }
    public List<AiFileContext>? Files { get; set; }
}

public class AiChatMessage
{
    /// <summary>
    /// Defaults to "user", so a message created without setting Role is treated as user input.
    /// </summary>
    public string Role { get; set; } = "user";
    public string Content { get; set; } = string.Empty;
}

public class AiFileContext
{
    public string FileName { get; set; } = string.Empty;
    public string DataUrl { get; set; } = string.Empty;
}
