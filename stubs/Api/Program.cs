// Stand-in for the FendaVio backend API: the real backend is not part of this repository.
// Run: dotnet run --project stubs/Api -- --urls http://127.0.0.1:5000
using FendaVio.Api;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Authorization;

var builder = WebApplication.CreateBuilder(args);

var jwt = JwtSettings.From(builder.Configuration);
builder.Services.AddSingleton(jwt);
builder.Services.AddSingleton<TokenService>();
builder.Services.AddSingleton<Store>();

builder.Services.AddAuthentication(JwtBearerDefaults.AuthenticationScheme)
    .AddJwtBearer(o =>
    {
        o.MapInboundClaims = false;
        o.TokenValidationParameters = jwt.ValidationParameters();
        o.Events = new JwtBearerEvents { OnMessageReceived = ApiTokenAuthentication.OnMessageReceived };
    });
// Every endpoint needs a signed-in caller unless it says AllowAnonymous.
builder.Services.AddAuthorization(o =>
{
    o.FallbackPolicy = new AuthorizationPolicyBuilder().RequireAuthenticatedUser().Build();
    o.AddPolicy(Policies.Admin, p => p.RequireRole("Admin", "SuperAdmin"));
});

var app = builder.Build();

app.UseAuthentication();
app.UseAuthorization();

app.MapIdentityEndpoints();
app.MapNotificationEndpoints();
app.MapApplicationEndpoints();
app.MapWorkflowEndpoints();
app.MapEmailLogEndpoints();
app.MapTenantEndpoints();
app.MapUserEndpoints();
app.MapSystemEndpoints();
app.MapIntegrationEndpoints();
app.MapDesignerEndpoints();
app.MapReportEndpoints();
app.MapAttachmentEndpoints();
app.MapWorkflowAuditEndpoints();

app.Run();
