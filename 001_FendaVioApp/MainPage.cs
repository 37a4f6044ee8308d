/*
 * Hosts the Blazor UI in a BlazorWebView that loads wwwroot/index.html and renders the Routes
 * component into the element whose id is app.
 */
using Microsoft.AspNetCore.Components.WebView.Maui;

namespace FendaVio.App;

public class MainPage : ContentPage
{
    public MainPage()
    {
        var blazorWebView = new BlazorWebView { HostPage = "wwwroot/index.html" };
        blazorWebView.RootComponents.Add(new RootComponent { Selector = "#app", ComponentType = typeof(Components.Routes) });
        Content = blazorWebView;
    }
}
