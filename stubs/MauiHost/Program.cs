// Stand-in for the .NET MAUI platform head (MAUI cannot be built or run here): hands the command line to the
// MAUI stand-in (--urls, --Preferences:key=value), builds the app through MauiProgram and runs it.
// Usage: dotnet run --project stubs/MauiHost -- --urls http://127.0.0.1:5080 --Preferences:api_base_address=http://127.0.0.1:5000
using Microsoft.Maui.Hosting;

MauiApp.Args = args;
await FendaVio.App.MauiProgram.CreateMauiApp().RunAsync();
