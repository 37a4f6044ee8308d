/*
 * One key/value setting row with its tenant id, an optional category and an encryption flag.
 */
using System;

namespace FendaVio.Shared.Models;

public class SystemSetting
{
    public string Key { get; set; } = string.Empty;
    public string Value { get; set; } = string.Empty;
    public Guid TenantId { get; set; }
    public string? Category { get; set; }
    public bool IsEncrypted { get; set; }
}
