namespace FendaVio.Shared.Models
{
    /// <summary>A named source of rows for forms and the designer's HTTP and query nodes.</summary>
    public class DataSourceDefinition
    {
        public string Id { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public DataSourceType Type { get; set; }
        public string? ConnectionString { get; set; }
        public string? QueryOrPath { get; set; }
        public string? ConfigurationJson { get; set; }
    }
}
