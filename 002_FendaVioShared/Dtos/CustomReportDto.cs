/*
 * Data shapes for user-defined reports: a stored report, the request to create one, a per-report
 * access grant, and a run request with named parameters. Field choices, filters and chart settings
 * travel as JSON strings, so these types neither parse nor check them.
 */
using System;
using System.Collections.Generic;
using FendaVio.Shared.Models;

namespace FendaVio.Shared.Dtos
{
    public class CustomReportDto
    {
        public Guid Id { get; set; }
        public string Name { get; set; } = string.Empty;
        public string? Description { get; set; }
        public Guid? WorkflowDefinitionId { get; set; }
        public ReportDataSourceType DataSourceType { get; set; }
        
        public string? SelectedFieldsJson { get; set; }
        public string? FiltersJson { get; set; }
        
        public ReportVisualType VisualType { get; set; }
        public string? ChartConfigJson { get; set; }
        
        public Guid TenantId { get; set; }
        public Guid CreatedBy { get; set; }
        public DateTime CreatedAt { get; set; }
        public bool IsPublished { get; set; }
    }
    
    /// <summary>
    /// Mirrors the report shape without Id, TenantId, CreatedBy and CreatedAt, so the client does
    /// not supply those values here.
    /// </summary>
    public class CreateCustomReportRequest
    {
        public string Name { get; set; } = string.Empty;
        public string? Description { get; set; }
        public Guid? WorkflowDefinitionId { get; set; }
        public ReportDataSourceType DataSourceType { get; set; }
        
        public string? SelectedFieldsJson { get; set; }
        public string? FiltersJson { get; set; }
        
        public ReportVisualType VisualType { get; set; }
        public string? ChartConfigJson { get; set; }
        
        public bool IsPublished { get; set; }
    }
    
    public class CustomReportPermissionDto
    {
        public Guid Id { get; set; }
        public Guid CustomReportId { get; set; }
        public ReportAccessType AccessType { get; set; }
        /// <summary>
        /// TargetId is a string rather than a Guid, and it starts empty rather than null.
        /// </summary>
        public string TargetId { get; set; } = string.Empty;
        public string? TargetName { get; set; }
    }

    public class ReportExecuteRequest
    {
        public Guid ReportId { get; set; }
        /// <summary>
        /// Both null and an empty dictionary are allowed, and keys and values are plain strings.
        /// </summary>
        public Dictionary<string, string>? DynamicParameters { get; set; }
    }
}
