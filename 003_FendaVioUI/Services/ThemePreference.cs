/*
 * Holds theme settings: an IsDarkMode flag defaulting to false, plus strings with separate light
 * and dark variants for app bar, background, surface and text. The strings have no initializer, so
 * each stays null until set.
 */
namespace FendaVio.UI.Services
{
  public class ThemePreference
  {
    public bool IsDarkMode { get; set; } = false;

    // Core Colors
    public string PrimaryColor { get; set; }
    public string SecondaryColor { get; set; }

    // Surfaces & Backgrounds
    public string AppbarBackgroundLight { get; set; }
    public string AppbarBackgroundDark { get; set; }
    public string BackgroundLight { get; set; }
    public string BackgroundDark { get; set; }
    public string SurfaceLight { get; set; }
    public string SurfaceDark { get; set; }
    public string BorderRadius { get; set; }

    // Text Colors
    public string TextPrimaryLight { get; set; }
    public string TextPrimaryDark { get; set; }
    public string TextSecondaryLight { get; set; }
    public string TextSecondaryDark { get; set; }

    // Semantics
    public string InfoColor { get; set; }
    /// <summary>
    /// Semantic colors, like the core ones, keep one value each, with no light or dark variant.
    /// </summary>
    public string SuccessColor { get; set; }
    public string WarningColor { get; set; }
    public string ErrorColor { get; set; }
  }
}
