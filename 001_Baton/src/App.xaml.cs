/*
 * Starts the app with an injected HTTP client, SQLite context and service provider, sets up push
 * notifications and opens a first window based on a stored login flag. The constructor stores the
 * provider statically and saves the push subscription id; CreateWindow passes the client and
 * database on to the page it opens.
 */
using Baton.Chat;
using Baton.SQLite;
using OneSignalSDK.DotNet.Core.Debug;
using System.Diagnostics;
using System.Text.Json;

namespace Baton;
public partial class App : Application
{

    /// <summary>
    /// Static, so code without injection can resolve services once the constructor has run.
    /// </summary>
    public static IServiceProvider Services { get; private set; }

    private readonly HttpClient _httpClient;
    private readonly SQLiteDbContext _local;

    public App(HttpClient httpClient, SQLiteDbContext local, IServiceProvider serviceProvider)
    {

        InitializeComponent();

        _httpClient = httpClient;
        _local = local;

        Services = serviceProvider;

        OneSignalSDK.DotNet.OneSignal.Debug.LogLevel = LogLevel.VERBOSE;
        OneSignalSDK.DotNet.OneSignal.Initialize("YOUR_ONESIGNAL_APP_ID");
        OneSignalSDK.DotNet.OneSignal.Notifications.RequestPermissionAsync(true);

        // The subscription may be null, in which case an empty string is saved.
        var subscriptionId = OneSignalSDK.DotNet.OneSignal.User.PushSubscription?.Id;
        Preferences.Set("OneSignalSubscriptionId", subscriptionId ?? "");

        AppDomain.CurrentDomain.UnhandledException += (s, e) =>
        {
            _ = e.ExceptionObject;
        };
    }
    protected override Window CreateWindow(IActivationState? activationState)
    {
        // A missing "IsLoggedIn" preference defaults to false, so a first launch shows login.
        if (Preferences.Get("IsLoggedIn", false) == false)
        {
            return new Window(new NavigationPage(new LoginPage(_httpClient, _local)));
        }
        else
        {
            // 로딩 페이지를 먼저 띄우고 데이터 로딩 처리
            return new Window(new LoadingPage(_httpClient, _local));
        }
    }
}
