using System.Collections.Generic;

namespace FendaVio.Shared.Models;

public class FormField
{
    public string Id { get; set; } = System.Guid.NewGuid().ToString();
    public string Name { get; set; } = ""; // Variable name in flow
    public string Label { get; set; } = ""; // Display name
    public string Placeholder { get; set; } // Input hint text
    public string Type { get; set; } = "Text"; // FieldType string value: Text, Number, etc.
    public bool IsRequired { get; set; } = false;
    public int Order { get; set; } = 0; // Sorting order in the form
    public bool EnableTime { get; set; } = false; // For DateTime fields
    
    // Validation
    public int? MinLength { get; set; }
    public int? MaxLength { get; set; }
    public string Pattern { get; set; } // Regex
    public double? MinValue { get; set; }
    public double? MaxValue { get; set; }
    
    // Options for Select / RadioButton (Key -> Label)
    public List<SelectOption> Options { get; set; }

    // Visibility Condition (e.g. "Status == 'Active'")
    public string VisibleWhen { get; set; }
    public string DefaultValue { get; set; }
    
    // Table Specific properties
    public List<TableColumn> Columns { get; set; }
    
    // Data Source properties
    public DataSourceBinding DataSource { get; set; }
    // For field level scripting
    public string OnChangeScript { get; set; }
    
    // Layout configuration
    public int ColumnSpan { get; set; } = 12; // Bootstrap grid layout column length between 1 and 12

    public Dictionary<string, string> Properties { get; set; } = new();
}

public class SelectOption
{
    public string Value { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;
}

public class TableColumn
{
    public string Name { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Type { get; set; } = "Text"; // Text, Number, Date, Boolean
    public bool EnableTime { get; set; }
}

public class DataSourceBinding
{
    public string SourceId { get; set; } = string.Empty;
    public Dictionary<string, string> Parameters { get; set; } = new();
    public string ValueField { get; set; } = string.Empty;
    public string LabelField { get; set; } = string.Empty;
}
