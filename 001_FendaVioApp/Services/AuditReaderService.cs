/*
 * Fetches audit log entries from the API through the named "identity" HttpClient. GetLogsAsync
 * builds a paged, optionally filtered query string and returns an empty page when the body is JSON
 * null. GetLogAsync fetches one entry by id, turns 404 into null and throws on any other failure
 * status.
 */
using System.Net;
using System.Net.Http.Json;
using FendaVio.Shared.Dtos;
using FendaVio.Shared.Models;
using FendaVio.Shared.Services;

namespace FendaVio.App.Services;

/// <summary>Reads the tenant's audit log from the identity API.</summary>
public class AuditReaderService : IAuditReaderService
{
    private readonly IHttpClientFactory _httpClientFactory;

    public AuditReaderService(IHttpClientFactory httpClientFactory)
    {
        _httpClientFactory = httpClientFactory;
    }

    public async Task<PagedResult<AuditLogDetailDto>> GetLogsAsync(int page = 1, int pageSize = 50, string? searchTerm = null, DateTime? startDate = null, DateTime? endDate = null)
    {
        var query = $"api/audit-logs?page={page}&pageSize={pageSize}";
        // Each filter value is escaped and dates go out in round-trip "o" format, so a search term
        // such as a&b reaches the server as a%26b and does not split the query.
        if (!string.IsNullOrWhiteSpace(searchTerm)) query += $"&searchTerm={Uri.EscapeDataString(searchTerm)}";
        if (startDate is { } start) query += $"&startDate={Uri.EscapeDataString(start.ToString("o"))}";
        if (endDate is { } end) query += $"&endDate={Uri.EscapeDataString(end.ToString("o"))}";

        var http = _httpClientFactory.CreateClient("identity");
        return await http.GetFromJsonAsync<PagedResult<AuditLogDetailDto>>(query) ?? new PagedResult<AuditLogDetailDto>();
    }

    public async Task<AuditLog?> GetLogAsync(Guid id)
    {
        var http = _httpClientFactory.CreateClient("identity");
        using var response = await http.GetAsync($"api/audit-logs/{id}");
        if (response.StatusCode == HttpStatusCode.NotFound) return null;
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<AuditLog>();
    }
}
