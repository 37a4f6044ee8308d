/*
 * Per-tenant theme values: a logo link, colors and a corner radius, with light and dark variants
 * for backgrounds, surfaces, app bar and text.
 */
using System;

namespace FendaVio.Shared.Dtos
{
    public class TenantBrandingDto
    {
        public Guid TenantId { get; set; }
        public string? LogoUrl { get; set; }
        
        /// <summary>
        /// Every color defaults to a hex string, so an unset instance already holds a full set of
        /// colors; nothing here checks that values are valid colors.
        /// </summary>
        public string PrimaryColor { get; set; } = "#3f51b5";
        public string SecondaryColor { get; set; } = "#f50057";
        
        public string BackgroundLight { get; set; } = "#f5f6fa";
        public string BackgroundDark { get; set; } = "#030712";
        
        public string SurfaceLight { get; set; } = "#ffffff";
        public string SurfaceDark { get; set; } = "#1f2937";

        public string AppbarBackgroundLight { get; set; } = "#ffffff";
        public string AppbarBackgroundDark { get; set; } = "#111827";

        public string TextPrimaryLight { get; set; } = "#111827";
        public string TextPrimaryDark { get; set; } = "#f9fafb";

        public string TextSecondaryLight { get; set; } = "#4b5563";
        public string TextSecondaryDark { get; set; } = "#9ca3af";

        public string InfoColor { get; set; } = "#2196f3";
        public string SuccessColor { get; set; } = "#4caf50";
        public string WarningColor { get; set; } = "#ff9800";
        public string ErrorColor { get; set; } = "#f44336";

        /// <summary>
        /// BorderRadius is a length string with its unit, not a number.
        /// </summary>
        public string BorderRadius { get; set; } = "12px";
    }
}
