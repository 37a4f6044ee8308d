using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;
using FendaVio.Shared.Models;

namespace FendaVio.Shared.Dtos;

public class AiPromptResponse
{
    public string Response { get; set; } = string.Empty;
}
