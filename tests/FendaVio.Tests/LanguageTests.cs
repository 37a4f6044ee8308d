/*
 * Checks the culture selector: choosing German saves "de-DE" under the "App-Culture" preference
 * and switches localized strings, and the finally block always restores en-US so other tests in
 * the shared collection read English.
 */
using System.Globalization;
using FendaVio.Shared.Resources;
using FendaVio.UI.Components;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;
using Microsoft.Maui.Storage;

namespace FendaVio.Tests;

[Collection(nameof(AppCollection))]
public class LanguageTests(AppFixture app)
{
    [Fact]
    public async Task Choosing_a_language_applies_it_to_the_app_and_keeps_it_for_the_next_start()
    {
        await using var context = app.CreateContext();
        var selector = context.Render<CultureSelector>();
        var localizer = context.Services.GetRequiredService<IStringLocalizer<SharedResource>>();
        try
        {
            selector.Find("button").Click();
            selector.FindAll("button").Single(b => b.TextContent.Contains("Deutsch")).Click();

            Assert.Equal("de-DE", Preferences.Default.Get("App-Culture", ""));
            // The selector sets the default thread UI culture; copying it to this thread lets the
            // localizer resolve German here.
            CultureInfo.CurrentUICulture = CultureInfo.DefaultThreadCurrentUICulture!;
            Assert.Equal("Anmelden", localizer["Login_Title"].Value);
        }
        finally
        {
            // Resets both the default and the current cultures; the assertion after the block
            // shows the reset took effect.
            CultureInfo.DefaultThreadCurrentCulture = CultureInfo.DefaultThreadCurrentUICulture = new CultureInfo("en-US");
            CultureInfo.CurrentUICulture = CultureInfo.CurrentCulture = CultureInfo.DefaultThreadCurrentCulture;
        }
        Assert.Equal("Sign in", localizer["Login_Title"].Value);
    }
}
