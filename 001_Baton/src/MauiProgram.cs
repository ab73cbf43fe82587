/*
 * Builds the app's host: settles the server address, then registers one shared HTTP client, local
 * store, realtime chat client, backfill coordinator and set of view models, while each page is
 * created anew whenever it is resolved.
 */
using Baton.Chat;
using Baton.Chat.Service;
using Baton.Realtime;
using Baton.SQLite;
using Baton.ViewModels;

namespace Baton;

public static class MauiProgram
{
    /// <summary>
    /// The platform calls this at start. The server address comes from BATON_API_URL, else the
    /// local server stand-in's default.
    /// </summary>
    public static MauiApp CreateMauiApp()
    {
        var builder = MauiApp.CreateBuilder();
        builder.UseMauiApp<App>();

        var apiUrl = Environment.GetEnvironmentVariable("BATON_API_URL");
        if (string.IsNullOrWhiteSpace(apiUrl)) apiUrl = "http://127.0.0.1:5080/";
        // Relative paths resolve under the base address only when it ends with a slash.
        if (!apiUrl.EndsWith('/')) apiUrl += "/";

        builder.Services.AddSingleton(new HttpClient { BaseAddress = new Uri(apiUrl) });
        // The provider is read at each call, so a LogonId stored after start-up is seen without
        // rebuilding the store.
        builder.Services.AddSingleton(_ => new SQLiteDbContext(Path.Combine(FileSystem.AppDataDirectory, "baton.db3"))
        {
            CurrentUserIdProvider = () => Preferences.Get("LogonId", null)
        });
        // Takes the same HttpClient and store singletons as the view models, so all share one base
        // address and one database file.
        builder.Services.AddSingleton(sp => new BatonChat(sp.GetRequiredService<HttpClient>(), sp.GetRequiredService<SQLiteDbContext>()));
        builder.Services.AddSingleton<IChatBackfillCoordinator, ChatBackfillCoordinator>();

        builder.Services.AddSingleton<RoomsViewModel>();
        builder.Services.AddSingleton<AppSettingViewModel>();
        builder.Services.AddSingleton<OrganizationViewModel>();
        builder.Services.AddSingleton<TalkViewModel>();

        // Transient: each resolve gives a fresh page, while the singleton view models keep their
        // state across pages.
        builder.Services.AddTransient<MainPage>();
        builder.Services.AddTransient<BoardPage>();
        builder.Services.AddTransient<RoomsPage>();
        builder.Services.AddTransient<SettingPage>();
        builder.Services.AddTransient<LoginPage>();
        builder.Services.AddTransient<ChattingPage>();

        return builder.Build();
    }
}
