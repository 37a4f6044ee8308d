/*
 * Starts the application with a new MainPage as its root page.
 */
namespace FendaVio.App;

public class App : Application
{
    public App()
    {
        MainPage = new MainPage();
    }
}
