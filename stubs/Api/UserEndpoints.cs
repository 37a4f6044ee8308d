// Stand-in for the FendaVio backend API: the real backend is not part of this repository.
// /api/users, /api/roles, /api/permissions, /api/definitions and api/organization: the people and the organization
// of the caller's tenant. Refusals of a user form answer 400 with `[{code, description}]` (the IdentityError shape
// UserDialog parses); other errors are plain text.
using System.Security.Claims;
using System.Text.Json;
using FendaVio.Shared.Dtos;
using FendaVio.Shared.Models;
using Microsoft.AspNetCore.Identity;

namespace FendaVio.Api;

public static class UserEndpoints
{
    public static void MapUserEndpoints(this WebApplication app)
    {
        var users = app.MapGroup("api/users");
        users.MapGet("", (ClaimsPrincipal user, Store store) =>
        {
            lock (store.Sync)
                return store.Users.Where(u => u.TenantId == user.TenantId()).OrderBy(u => u.FullName).Select(u => u.ToDto()).ToList();
        });
        users.MapGet("by-email", (string? email, ClaimsPrincipal user, Store store) =>
        {
            lock (store.Sync)
                return store.FindUserByEmail(user.TenantId(), user.EmailOrCaller(email)) is { } found
                    ? Results.Ok(found.ToDto()) : Results.Text("User not found.", statusCode: 404);
        });
        users.MapPost("", CreateUser).RequireAuthorization(Policies.Admin);
        users.MapPut("{id:guid}", UpdateUser);
        users.MapDelete("{id:guid}", (Guid id, HttpContext http, Store store) => Change(store, http, id, u => store.Users.Remove(u)))
            .RequireAuthorization(Policies.Admin);
        users.MapPut("{id:guid}/toggle-status", (Guid id, HttpContext http, Store store) => Change(store, http, id, u => u.IsActive = !u.IsActive))
            .RequireAuthorization(Policies.Admin);
        users.MapPost("change-password", ChangePassword);

        var roles = app.MapGroup("api/roles");
        roles.MapGet("", (ClaimsPrincipal user, Store store) =>
        {
            lock (store.Sync)
                return store.Roles.Where(r => r.TenantId == user.TenantId()).OrderBy(r => r.Name)
                    .Select(r => new RoleDto { Id = r.Id.ToString(), Name = r.Name }).ToList();
        });
        roles.MapPost("", (RoleDto request, HttpContext http, ClaimsPrincipal user, Store store) =>
        {
            var name = request.Name?.Trim() ?? "";
            if (name.Length == 0) return Results.Text("Role name is required.", statusCode: 400);
            lock (store.Sync)
            {
                if (store.FindRole(user.TenantId(), name) is not null) return Results.Text($"Role '{name}' already exists.", statusCode: 400);
                var role = new RoleRecord { TenantId = user.TenantId(), Name = name };
                store.Roles.Add(role);
                store.WriteAudit(http, "Role", role.Id.ToString(), "Create", $"Role created: {role.Name}", null, new { role.Name });
                return Results.Ok(new RoleDto { Id = role.Id.ToString(), Name = role.Name });
            }
        }).RequireAuthorization(Policies.Admin);
        roles.MapGet("{name}/users", (string name, ClaimsPrincipal user, Store store) =>
        {
            lock (store.Sync)
                return store.FindRole(user.TenantId(), name) is { } role
                    ? Results.Ok(store.Users.Where(u => u.TenantId == role.TenantId && u.Roles.Contains(role.Name)).Select(u => u.ToDto()).ToList())
                    : Results.Text("Role not found.", statusCode: 404);
        }).RequireAuthorization(Policies.Admin);
        roles.MapPost("{name}/users", (string name, MemberRequest request, HttpContext http, Store store) =>
            Membership(store, http, name, request.Email ?? "", (member, role) => { if (!member.Roles.Contains(role)) member.Roles.Add(role); }))
            .RequireAuthorization(Policies.Admin);
        roles.MapDelete("{name}/users/{email}", (string name, string email, HttpContext http, Store store) =>
            Membership(store, http, name, email, (member, role) => member.Roles.Remove(role)))
            .RequireAuthorization(Policies.Admin);

        var permissions = app.MapGroup("api/permissions");
        permissions.MapGet("all", Permissions.GetAllPermissions);
        permissions.MapGet("my", (string? userEmail, ClaimsPrincipal user, Store store) =>
        {
            lock (store.Sync)
                return store.FindUserByEmail(user.TenantId(), user.EmailOrCaller(userEmail)) is { } found ? store.EffectivePermissions(found) : new List<string>();
        });
        permissions.MapGet("{role}", (string role, ClaimsPrincipal user, Store store) =>
        {
            lock (store.Sync)
                return store.FindRole(user.TenantId(), role) is { } found ? Results.Ok(found.Permissions.ToList()) : Results.Text("Role not found.", statusCode: 404);
        }).RequireAuthorization(Policies.Admin);
        permissions.MapPost("{role}", (string role, List<string> granted, HttpContext http, ClaimsPrincipal user, Store store) =>
        {
            var unknown = granted.Except(Permissions.GetAllPermissions()).ToList();
            if (unknown.Count > 0) return Results.Text("Unknown permission: " + string.Join(", ", unknown), statusCode: 400);
            lock (store.Sync)
            {
                if (store.FindRole(user.TenantId(), role) is not { } found) return Results.Text("Role not found.", statusCode: 404);
                store.WriteAudit(http, "Role", found.Id.ToString(), "Update", $"Role permissions changed: {found.Name}",
                    new { found.Permissions }, new { Permissions = granted.Distinct().ToList() });
                found.Permissions = granted.Distinct().ToList();
                return Results.Ok(found.Permissions);
            }
        }).RequireAuthorization(Policies.Admin);

        var definitions = app.MapGroup("api/definitions");
        definitions.MapGet("", (ClaimsPrincipal user, Store store) =>
        {
            lock (store.Sync)
            {
                var mine = store.Definitions.Where(d => d.TenantId == user.TenantId()).ToList();
                return mine.OrderBy(d => d.Type).ThenBy(d => d.Name).Select(d => d.ToDto(mine)).ToList();
            }
        });
        definitions.MapPost("", (OrganizationDefinitionDto request, HttpContext http, ClaimsPrincipal user, Store store) =>
        {
            lock (store.Sync)
            {
                var record = new DefinitionRecord { TenantId = user.TenantId(), Type = request.Type };
                if (SaveDefinition(store, record, request) is { } error) return error;
                record.Id = store.NextDefinitionId();
                store.Definitions.Add(record);
                store.WriteAudit(http, "OrganizationDefinition", record.Id.ToString(), "Create", $"{record.Type} created: {record.Name}", null, record.ToDto(store.Definitions));
                return Results.Ok(record.ToDto(store.Definitions));
            }
        }).RequireAuthorization(Policies.Admin);
        definitions.MapPut("{id:int}", (int id, OrganizationDefinitionDto request, HttpContext http, ClaimsPrincipal user, Store store) =>
        {
            lock (store.Sync)
            {
                if (store.Definitions.FirstOrDefault(d => d.Id == id && d.TenantId == user.TenantId()) is not { } record)
                    return Results.Text("Definition not found.", statusCode: 404);
                var old = record.ToDto(store.Definitions);
                if (SaveDefinition(store, record, request) is { } error) return error;
                store.WriteAudit(http, "OrganizationDefinition", record.Id.ToString(), "Update", $"{record.Type} updated: {record.Name}", old, record.ToDto(store.Definitions));
                return Results.Ok(record.ToDto(store.Definitions));
            }
        }).RequireAuthorization(Policies.Admin);
        // Children of a deleted definition lose their parent.
        definitions.MapDelete("{id:int}", (int id, HttpContext http, ClaimsPrincipal user, Store store) =>
        {
            lock (store.Sync)
            {
                if (store.Definitions.FirstOrDefault(d => d.Id == id && d.TenantId == user.TenantId()) is not { } record)
                    return Results.Text("Definition not found.", statusCode: 404);
                store.WriteAudit(http, "OrganizationDefinition", id.ToString(), "Delete", $"{record.Type} deleted: {record.Name}", record.ToDto(store.Definitions), null);
                store.Definitions.Remove(record);
                store.Definitions.Where(d => d.ParentId == id).ToList().ForEach(d => d.ParentId = null);
                return Results.Text("Definition deleted.");
            }
        }).RequireAuthorization(Policies.Admin);

        app.MapGet("api/organization/departments", (ClaimsPrincipal user, Store store) =>
        {
            lock (store.Sync)
                return store.Definitions.Where(d => d.TenantId == user.TenantId() && d.Type == "Department")
                    .Select(d => d.Name).Distinct().OrderBy(n => n).ToList();
        });
    }

    private static IResult CreateUser(RegisterRequest request, HttpContext http, ClaimsPrincipal user, Store store)
    {
        var errors = new List<object>();
        if (string.IsNullOrWhiteSpace(request.Email)) errors.Add(Error("InvalidEmail", "Email is required."));
        if (string.IsNullOrEmpty(request.Password) || request.Password.Length < 6) errors.Add(Error("PasswordTooShort", "Passwords must be at least 6 characters."));
        if (string.IsNullOrWhiteSpace(request.FirstName)) errors.Add(Error("FirstNameRequired", "First name is required."));
        if (string.IsNullOrWhiteSpace(request.LastName)) errors.Add(Error("LastNameRequired", "Last name is required."));
        lock (store.Sync)
        {
            var tenant = store.FindTenant(user.TenantId());
            if (tenant is null) return Results.Text("Tenant not found.", statusCode: 400);
            if (!string.IsNullOrWhiteSpace(request.Email) && store.FindUserByEmail(request.Email) is not null)
                errors.Add(Error("DuplicateEmail", $"Email '{request.Email.Trim()}' is already taken."));
            if (tenant.MaxUsers > 0 && store.Users.Count(u => u.TenantId == tenant.Id) >= tenant.MaxUsers)
                errors.Add(Error("TenantUserLimitReached", $"The organisation has reached its limit of {tenant.MaxUsers} users."));
            if (errors.Count > 0) return Results.Json(errors, statusCode: 400);

            var created = new UserRecord
            {
                TenantId = tenant.Id, Email = request.Email.Trim(), FirstName = request.FirstName!.Trim(), LastName = request.LastName!.Trim(),
                Title = request.Title, Department = request.Department, Position = request.Position, ManagerId = request.ManagerId,
                RegistrationNumber = request.RegistrationNumber, BirthDate = request.BirthDate, PhoneNumber = request.PhoneNumber,
                ProfilePicture = request.ProfilePicture,
            };
            created.PasswordHash = store.Hasher.HashPassword(created, request.Password);
            store.Users.Add(created);
            store.WriteAudit(http, "User", created.Id.ToString(), "Create", $"User created: {created.Email}", null, Audited(created));
            return Results.Ok(created.ToDto());
        }
    }

    /// <summary>A partial update (UserDialog sends every field, Profile a subset): a field left out keeps its value.
    /// Admins may edit anyone in the tenant, other users only themselves.</summary>
    private static IResult UpdateUser(Guid id, JsonElement body, HttpContext http, ClaimsPrincipal user, Store store)
    {
        if (body.ValueKind != JsonValueKind.Object) return Results.Text("A JSON object is required.", statusCode: 400);
        var fields = body.EnumerateObject().ToDictionary(p => p.Name, p => p.Value, StringComparer.OrdinalIgnoreCase);
        T? Value<T>(string name) => fields[name].Deserialize<T>(JsonSerializerOptions.Web);
        var blank = new[] { "firstName", "lastName" }.Where(f => fields.ContainsKey(f) && string.IsNullOrWhiteSpace(Value<string>(f))).ToList();
        if (blank.Count > 0)
            return Results.Json(blank.Select(f => Error("Required", $"The field {f} is required.")), statusCode: 400);

        lock (store.Sync)
        {
            var target = store.Users.FirstOrDefault(u => u.Id == id && u.TenantId == user.TenantId());
            if (target is null) return Results.Text("User not found.", statusCode: 404);
            if (target.Id != user.UserId() && !user.IsInRole("Admin") && !user.IsInRole("SuperAdmin"))
                return Results.Text("You may only edit your own profile.", statusCode: 403);
            var old = Audited(target);
            foreach (var name in fields.Keys)
                switch (name.ToLowerInvariant())
                {
                    case "firstname": target.FirstName = Value<string>(name)!.Trim(); break;
                    case "lastname": target.LastName = Value<string>(name)!.Trim(); break;
                    case "title": target.Title = Value<string>(name); break;
                    case "department": target.Department = Value<string>(name); break;
                    case "position": target.Position = Value<string>(name); break;
                    case "managerid": target.ManagerId = Value<string>(name); break;
                    case "registrationnumber": target.RegistrationNumber = Value<string>(name); break;
                    case "birthdate": target.BirthDate = Value<DateTime?>(name); break;
                    case "phonenumber": target.PhoneNumber = Value<string>(name); break;
                    case "profilepicture": target.ProfilePicture = Value<byte[]>(name); break;
                }
            store.WriteAudit(http, "User", target.Id.ToString(), "Update", $"User updated: {target.Email}", old, Audited(target));
            return Results.Ok(target.ToDto());
        }
    }

    private static IResult ChangePassword(ChangePasswordRequest request, HttpContext http, ClaimsPrincipal user, Store store)
    {
        if (request.NewPassword is not { Length: >= 6 }) return Results.Text("The new password must be at least 6 characters.", statusCode: 400);
        lock (store.Sync)
        {
            var target = store.FindUserByEmail(user.TenantId(), user.EmailOrCaller(request.Email));
            if (target is null || target.Id != user.UserId()) return Results.Text("You may only change your own password.", statusCode: 403);
            if (store.Hasher.VerifyHashedPassword(target, target.PasswordHash, request.CurrentPassword ?? "") == PasswordVerificationResult.Failed)
                return Results.Text("The current password is incorrect.", statusCode: 400);
            target.PasswordHash = store.Hasher.HashPassword(target, request.NewPassword);
            store.WriteAudit(http, "User", target.Id.ToString(), "Update", $"Password changed: {target.Email}", null, null);
            return Results.Text("Password changed.");
        }
    }

    /// <summary>Delete or activate/deactivate a user of the tenant; the seeded administrator is kept as it is.</summary>
    private static IResult Change(Store store, HttpContext http, Guid id, Action<UserRecord> change)
    {
        var user = http.User;
        lock (store.Sync)
        {
            var target = store.Users.FirstOrDefault(u => u.Id == id && u.TenantId == user.TenantId());
            if (target is null) return Results.Text("User not found.", statusCode: 404);
            if (string.Equals(target.Email, Store.AdminEmail, StringComparison.OrdinalIgnoreCase))
                return Results.Text("The system administrator cannot be deleted or deactivated.", statusCode: 400);
            var old = Audited(target);
            change(target);
            var deleted = !store.Users.Contains(target);
            store.WriteAudit(http, "User", target.Id.ToString(), deleted ? "Delete" : "Update",
                deleted ? $"User deleted: {target.Email}" : $"User {(target.IsActive ? "activated" : "deactivated")}: {target.Email}", old, deleted ? null : Audited(target));
            return Results.Ok(target.ToDto());
        }
    }

    private static IResult Membership(Store store, HttpContext http, string roleName, string email, Action<UserRecord, string> change)
    {
        var user = http.User;
        lock (store.Sync)
        {
            if (store.FindRole(user.TenantId(), roleName) is not { } role) return Results.Text("Role not found.", statusCode: 404);
            if (store.FindUserByEmail(user.TenantId(), email) is not { } member) return Results.Text("User not found.", statusCode: 404);
            var before = member.Roles.ToList();
            change(member, role.Name);
            store.WriteAudit(http, "Role", role.Id.ToString(), "Update", $"Members of {role.Name} changed: {member.Email}", new { member.Email, Roles = before }, new { member.Email, member.Roles });
            return Results.Ok(member.ToDto());
        }
    }

    /// <summary>Checks and applies the name, parent and manager of a definition; null when it was saved.</summary>
    private static IResult? SaveDefinition(Store store, DefinitionRecord record, OrganizationDefinitionDto request)
    {
        if (!Store.DefinitionTypes.Contains(record.Type)) return Results.Text("Type must be Department, Title or Position.", statusCode: 400);
        if (string.IsNullOrWhiteSpace(request.Name)) return Results.Text("Name is required.", statusCode: 400);
        if (request.ParentId is { } parentId && (parentId == record.Id ||
            !store.Definitions.Any(d => d.Id == parentId && d.TenantId == record.TenantId && d.Type == record.Type)))
            return Results.Text("The parent must be another definition of the same type.", statusCode: 400);
        record.Name = request.Name.Trim();
        record.ParentId = request.ParentId;
        record.ManagerId = string.IsNullOrWhiteSpace(request.ManagerId) ? null : request.ManagerId;
        return null;
    }

    private static object Error(string code, string description) => new { code, description };

    /// <summary>What an audit entry keeps of a user (no password hash or picture).</summary>
    private static object Audited(UserRecord u) =>
        new { u.Email, u.FirstName, u.LastName, u.Title, u.Department, u.Position, u.ManagerId, u.PhoneNumber, u.IsActive, Roles = u.Roles.ToList() };

    private sealed record MemberRequest(string? Email);
}
