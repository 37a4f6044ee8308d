/*
 * Tenant-scoped record of a user's device that holds its push token, platform and optional name; a
 * new instance gets a fresh Id and LastActiveAt set to the current UTC time.
 */
using System;
using FendaVio.Shared.Interfaces;

namespace FendaVio.Shared.Models;

public class UserDevice : ITenantEntity
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid TenantId { get; set; }

    public string UserId { get; set; } = "";

    public string DeviceToken { get; set; } = ""; // FCM Token
    
    public string Platform { get; set; } = "android"; // android, ios
    
    public string? DeviceName { get; set; } // e.g. "Pixel 5", "iPhone 12"
    
    public DateTime LastActiveAt { get; set; } = DateTime.UtcNow;
}
