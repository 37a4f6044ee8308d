// Stand-in for the FendaVio backend API: the real backend is not part of this repository.
// Runs a data source for real and answers its rows as the text of a JSON array of flat objects:
// Static answers its stored JSON, PostgreSQL (Npgsql) and MSSQL (Microsoft.Data.SqlClient) run the query with the
// parameters bound by name (@name, or :name in PostgreSQL), RestApi GETs base URL + path ({{name}} in the URL is
// replaced by a parameter, the other parameters go in the query string). A failure throws with a readable message.
using System.Data.Common;
using System.Text.Json;
using FendaVio.Shared.Models;
using Microsoft.Data.SqlClient;
using Npgsql;

namespace FendaVio.Api;

public static class DataSourceExecutor
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    public static async Task<string> Execute(DataSourceDefinition source, IReadOnlyDictionary<string, JsonElement> parameters)
    {
        switch (source.Type)
        {
            case DataSourceType.Static:
                var json = string.IsNullOrWhiteSpace(source.ConfigurationJson) ? "[]" : source.ConfigurationJson;
                using (JsonDocument.Parse(json)) return json;
            case DataSourceType.PostgreSQL:
                await using (var connection = new NpgsqlConnection(source.ConnectionString))
                    return await Query(connection, source.QueryOrPath, parameters);
            case DataSourceType.MSSQL:
                await using (var connection = new SqlConnection(source.ConnectionString))
                    return await Query(connection, source.QueryOrPath, parameters);
            default:
                return await Get(source.ConnectionString, source.QueryOrPath, parameters);
        }
    }

    private static async Task<string> Query(DbConnection connection, string? sql, IReadOnlyDictionary<string, JsonElement> parameters)
    {
        if (string.IsNullOrWhiteSpace(sql)) throw new InvalidOperationException("The data source has no query.");
        await connection.OpenAsync();
        await using var command = connection.CreateCommand();
        command.CommandText = sql;
        foreach (var (name, value) in parameters)
        {
            var parameter = command.CreateParameter();
            parameter.ParameterName = name;
            parameter.Value = value.ValueKind switch
            {
                JsonValueKind.String => value.GetString(),
                JsonValueKind.Number => value.TryGetInt64(out var whole) ? whole : value.GetDecimal(),
                JsonValueKind.True or JsonValueKind.False => value.GetBoolean(),
                JsonValueKind.Null or JsonValueKind.Undefined => DBNull.Value,
                _ => value.GetRawText(),
            };
            command.Parameters.Add(parameter);
        }

        var rows = new List<Dictionary<string, object?>>();
        await using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            var row = new Dictionary<string, object?>();
            for (var i = 0; i < reader.FieldCount; i++)
                row[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader.GetValue(i);
            rows.Add(row);
        }
        return JsonSerializer.Serialize(rows, JsonSerializerOptions.Web);
    }

    private static async Task<string> Get(string? baseUrl, string? path, IReadOnlyDictionary<string, JsonElement> parameters)
    {
        var url = string.IsNullOrWhiteSpace(path) ? baseUrl ?? "" : $"{baseUrl?.TrimEnd('/')}/{path.Trim().TrimStart('/')}";
        var query = new List<string>();
        foreach (var (name, value) in parameters)
        {
            var text = Uri.EscapeDataString(value.ValueKind == JsonValueKind.String ? value.GetString()! : value.GetRawText());
            if (url.Contains("{{" + name + "}}")) url = url.Replace("{{" + name + "}}", text);
            else query.Add($"{Uri.EscapeDataString(name)}={text}");
        }
        if (query.Count > 0) url += (url.Contains('?') ? "&" : "?") + string.Join("&", query);
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https"))
            throw new InvalidOperationException($"'{url}' is not an http(s) address.");

        using var response = await Http.GetAsync(uri);
        var body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException($"The endpoint answered {(int)response.StatusCode} {response.ReasonPhrase}: {body}");
        using (JsonDocument.Parse(body)) return body;
    }
}
