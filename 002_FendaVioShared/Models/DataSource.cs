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

    public class DataSourceDefinition
    {
        public string Id { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public DataSourceType Type { get; set; }
        public string ConnectionString { get; set; } = string.Empty;
        public string QueryOrPath { get; set; } = string.Empty;
        public string ConfigurationJson { get; set; } = string.Empty;
    }
}
