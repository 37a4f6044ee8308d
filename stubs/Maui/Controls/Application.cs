// Stand-in for .NET MAUI (MAUI cannot be built or run here): the page classes as far as the app's App and
// MainPage use them. They only hold what the app puts in; WebViewServer reads the BlazorWebView from MainPage.
namespace Microsoft.Maui.Controls;

public class Application
{
    public Page? MainPage { get; set; }
}

public class Page
{
}

public class ContentPage : Page
{
    public View? Content { get; set; }
}

public class View
{
}
