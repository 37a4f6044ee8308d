// Stand-in for the FendaVio backend API: the real backend is not part of this repository.
// All state lives in memory in this one Store (a restart starts afresh). Every record carries its TenantId;
// endpoints take the tenant from the caller's token. Lock `Sync` around every read or write.
using FendaVio.Shared.Dtos;
using FendaVio.Shared.Models;
using Microsoft.AspNetCore.Identity;

namespace FendaVio.Api;

public sealed partial class Store
{
    // Fixed ids for the seed, so a token the app kept stays valid when the stand-in restarts.
    public static readonly Guid DemoTenantId = Guid.Parse("6f1c2d3e-0000-4000-8000-000000000001");
    public static readonly Guid AdminUserId = Guid.Parse("6f1c2d3e-0000-4000-8000-0000000000a1");
    public const string AdminEmail = "admin@company.example";
    public const string AdminPassword = "Admin123!";

    public readonly object Sync = new();
    public readonly PasswordHasher<UserRecord> Hasher = new();

    public List<Tenant> Tenants { get; } = new();
    public List<RoleRecord> Roles { get; } = new();
    public List<UserRecord> Users { get; } = new();
    public Dictionary<Guid, TenantBrandingDto> Branding { get; } = new();
    public List<UserDevice> Devices { get; } = new();
    public List<NotificationRecord> Notifications { get; } = new();
    public List<EmailLogRecord> EmailLogs { get; } = new();
    public List<PasswordResetRecord> PasswordResets { get; } = new();
    public List<ApplicationDefinition> Applications { get; } = new();
    public List<ApplicationPermission> ApplicationPermissions { get; } = new();
    public List<InstanceRecord> Instances { get; } = new();
    public List<TaskRecord> Tasks { get; } = new();

    public Store()
    {
        Tenants.Add(new Tenant { Id = DemoTenantId, Name = "FendaVio Demo", IsActive = true, MaxUsers = 50, CreatedAt = DateTime.UtcNow });
        foreach (var role in new[] { "SuperAdmin", "Admin", "User" })
            Roles.Add(new RoleRecord { TenantId = DemoTenantId, Name = role, Permissions = role == "User" ? new() : Permissions.GetAllPermissions() });
        Branding[DemoTenantId] = new TenantBrandingDto { TenantId = DemoTenantId, LogoUrl = null };

        var admin = new UserRecord
        {
            Id = AdminUserId, TenantId = DemoTenantId, Email = AdminEmail,
            FirstName = "System", LastName = "Administrator", Roles = { "SuperAdmin", "Admin" },
        };
        admin.PasswordHash = Hasher.HashPassword(admin, AdminPassword);
        Users.Add(admin);
    }

    /// <summary>The tenant answered to callers without a token (branding before sign-in).</summary>
    public Guid DefaultTenantId => Tenants.FirstOrDefault(t => t.IsActive)?.Id ?? DemoTenantId;

    public Tenant? FindTenant(Guid id) => Tenants.FirstOrDefault(t => t.Id == id);

    public UserRecord? FindUserByEmail(string email) =>
        Users.FirstOrDefault(u => string.Equals(u.Email, email.Trim(), StringComparison.OrdinalIgnoreCase));

    public UserRecord? FindUserByEmail(Guid tenantId, string email) =>
        Users.FirstOrDefault(u => u.TenantId == tenantId && string.Equals(u.Email, email.Trim(), StringComparison.OrdinalIgnoreCase));

    public void LogEmail(Guid tenantId, string to, string subject, string body) =>
        EmailLogs.Add(new EmailLogRecord { TenantId = tenantId, To = to, Subject = subject, Body = body });
}

public sealed class RoleRecord
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid TenantId { get; set; }
    public string Name { get; set; } = string.Empty;
    /// <summary>The granted "Permissions.&lt;Group&gt;.&lt;Action&gt;" strings.</summary>
    public List<string> Permissions { get; set; } = new();
}

public sealed class UserRecord
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid TenantId { get; set; }
    public string Email { get; set; } = string.Empty;
    public string FirstName { get; set; } = string.Empty;
    public string LastName { get; set; } = string.Empty;
    public string PasswordHash { get; set; } = string.Empty;
    public bool IsActive { get; set; } = true;
    public List<string> Roles { get; set; } = new();
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public string? RegistrationNumber { get; set; }
    public DateTime? BirthDate { get; set; }
    public string? PhoneNumber { get; set; }
    /// <summary>Department, title and position hold the names of organization definitions.</summary>
    public string? Department { get; set; }
    public string? Title { get; set; }
    public string? Position { get; set; }
    /// <summary>The manager's user id.</summary>
    public string? ManagerId { get; set; }
    public byte[]? ProfilePicture { get; set; }
    public string FullName => $"{FirstName} {LastName}".Trim();

    public UserDto ToDto() => new()
    {
        Id = Id.ToString(), Email = Email, UserName = Email, FirstName = FirstName, LastName = LastName,
        RegistrationNumber = RegistrationNumber, BirthDate = BirthDate, PhoneNumber = PhoneNumber, Department = Department,
        Title = Title, Position = Position, ManagerId = ManagerId, ProfilePicture = ProfilePicture,
        Roles = Roles.ToList(), IsActive = IsActive,
    };
}

/// <summary>A notification for one recipient (role notifications are fanned out to each member).</summary>
public sealed class NotificationRecord
{
    public Guid TenantId { get; set; }
    public string UserEmail { get; set; } = string.Empty;
    public SystemNotificationDto Notification { get; set; } = new();
}

/// <summary>E-mail is never sent by the stand-in: every message lands here (the EmailLogs page reads it).</summary>
public sealed class EmailLogRecord
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid TenantId { get; set; }
    public DateTime SentAt { get; set; } = DateTime.UtcNow;
    public string To { get; set; } = string.Empty;
    public string Subject { get; set; } = string.Empty;
    public string Body { get; set; } = string.Empty;
    public string Status { get; set; } = "Logged";
    public bool Success { get; set; } = true;
    public string? ErrorMessage { get; set; }
}

public sealed class PasswordResetRecord
{
    public Guid TenantId { get; set; }
    public Guid UserId { get; set; }
    public string Email { get; set; } = string.Empty;
    public string Token { get; set; } = string.Empty;
    public DateTime ExpiresAt { get; set; }
    public bool Used { get; set; }
}

public sealed class InstanceRecord
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid TenantId { get; set; }
    public Guid? DefinitionId { get; set; }
    public string DefinitionName { get; set; } = string.Empty;
    public string InitiatorEmail { get; set; } = string.Empty;
    public string Status { get; set; } = "Running";
    public string CurrentStep { get; set; } = string.Empty;
    public string? CurrentAssignee { get; set; }
    public DateTime StartedAt { get; set; } = DateTime.UtcNow;
    public DateTime? CompletedAt { get; set; }
    public DateTime? CurrentStepStartedAt { get; set; }
    public string DefinitionJson { get; set; } = string.Empty;
    public string ContextDataJson { get; set; } = "{}";
    /// <summary>A sub-workflow's parent instance and the parent's Sub-workflow node that waits for it.</summary>
    public Guid? ParentInstanceId { get; set; }
    public string? ParentNodeId { get; set; }
    /// <summary>Nodes waiting on a timer, a child instance or a resume (the engine's open branches besides tasks).</summary>
    public HashSet<string> Waiting { get; } = new();

    /// <summary>The lists show the current step as text, so it is the node's title here (the details keep the node id).</summary>
    public WorkflowInstanceDto ToDto() => new()
    {
        Id = Id, DefinitionName = DefinitionName, CurrentStep = CurrentStepTitle(), Status = Status, StartedAt = StartedAt,
        CompletedAt = CompletedAt, CurrentAssignee = CurrentAssignee, CurrentStepStartedAt = CurrentStepStartedAt,
    };

    private string CurrentStepTitle() => string.IsNullOrEmpty(CurrentStep) ? CurrentStep
        : System.Text.Json.JsonSerializer.Deserialize<GraphData>(DefinitionJson, System.Text.Json.JsonSerializerOptions.Web)?.Nodes
            .FirstOrDefault(n => n.Id == CurrentStep)?.Title ?? CurrentStep;

    public WorkflowInstanceDetailsDto ToDetailsDto() => new()
    {
        Id = Id, DefinitionName = DefinitionName, CurrentStep = CurrentStep, Status = Status, StartedAt = StartedAt,
        CompletedAt = CompletedAt, CurrentAssignee = CurrentAssignee, CurrentStepStartedAt = CurrentStepStartedAt,
        DefinitionJson = DefinitionJson, ContextDataJson = ContextDataJson,
    };
}

public sealed class TaskRecord
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid TenantId { get; set; }
    public Guid WorkflowInstanceId { get; set; }
    public string Description { get; set; } = string.Empty;
    /// <summary>An email or `role:&lt;Role&gt;`.</summary>
    public string AssignedTo { get; set; } = string.Empty;
    public string Status { get; set; } = "Pending";
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime? CompletedAt { get; set; }
    public string? NodeId { get; set; }
    /// <summary>The node's title when the task was made (reports group by it).</summary>
    public string StepName { get; set; } = string.Empty;
    public List<string>? AvailableOptions { get; set; }
    /// <summary>CreatedAt + the node's SlaMinutes; past it a pending task is escalated.</summary>
    public DateTime? DueAt { get; set; }
    public string? CompletedBy { get; set; }
    public string? Outcome { get; set; }
    public bool? Approved { get; set; }
    public string? Comment { get; set; }

    public UserTaskDto ToDto(InstanceRecord? instance) => new()
    {
        Id = Id, WorkflowInstanceId = WorkflowInstanceId, Description = Description, AssignedTo = AssignedTo,
        Status = Status, CreatedAt = CreatedAt, NodeId = NodeId, AvailableOptions = AvailableOptions,
        ContextDataJson = instance?.ContextDataJson, DefinitionName = instance?.DefinitionName,
        InstanceStartedAt = instance?.StartedAt,
    };
}
