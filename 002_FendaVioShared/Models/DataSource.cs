/*
 * Lists the kinds of data source, serialized to JSON by name rather than number.
 */
using System.Text.Json.Serialization;
using FendaVio.Shared.Interfaces;

namespace FendaVio.Shared.Models
{
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum DataSourceType
    {
        Static,
        MSSQL,
        PostgreSQL,
        RestApi
    }
}
