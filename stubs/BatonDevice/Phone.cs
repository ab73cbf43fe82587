// Stands in for the Android phone and the MAUI platform layer that runs the Baton app on it: it
// boots the app through MauiProgram.CreateMauiApp(), runs one UI thread, gives the application,
// the window and every page shown a handler, creates Shell content as a platform does, shows
// alerts until they are answered, and acts out a finger's commands on the page on top.
using System.Diagnostics;
using System.Reflection;
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls.Internals;

namespace BatonDevice;

/// <summary>An alert, action sheet or prompt that is open on the phone.</summary>
public sealed record AlertInfo(string Kind, string? Title, string? Message, IReadOnlyList<string> Buttons)
{
    public override string ToString() => $"{Kind} '{Title}': {Message} [{string.Join("] [", Buttons)}]";
}

/// <summary>A command the phone could not carry out (no such element, an alert in the way, a
/// waitfor that timed out...).</summary>
public sealed class PhoneCommandException(string message) : Exception(message);

public sealed partial class Phone : IAsyncDisposable
{
    public static readonly TimeSpan DefaultWaitFor = TimeSpan.FromSeconds(20);

    private static readonly HttpActivity Http = HttpActivity.Start();
    private static readonly MethodInfo SendTapped = typeof(TapGestureRecognizer).GetMethod(
        "SendTapped", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
        ?? throw new MissingMethodException(nameof(TapGestureRecognizer), "SendTapped");

    private readonly UiThread _ui;
    private readonly Screen _screen = new();
    private readonly DeviceRequests _requests;
    private readonly object _gate = new();
    private readonly List<OpenAlert> _alerts = [];
    private readonly List<string> _crashes = [];
    private readonly HashSet<Shell> _hookedShells = [];
    private MauiApp _mauiApp = null!;
    private IMauiContext _context = null!;
    private Application _app = null!;
    private Window _window = null!;
    private bool _syncPosted;
    private Page? _lastTop;
    private bool _disposed;

    private Phone(string dataDir, Action<string> output)
    {
        DataDir = dataDir;
        Output = output;
        _requests = new DeviceRequests { Print = output };
        _ui = new UiThread(OnCrash);
    }

    /// <summary>The folder that holds everything of this phone (preferences, app data, cache).</summary>
    public string DataDir { get; }
    public Action<string> Output { get; }
    public MauiApp MauiApp => _mauiApp;
    public Application App => _app;
    public Window Window => _window;

    /// <summary>What the app asked the launcher to open (URIs, or file paths for files).</summary>
    public IReadOnlyList<string> Launched => _requests.Launched;
    /// <summary>Numbers the app asked the dialer to open.</summary>
    public IReadOnlyList<string> Dialed => _requests.Dialed;
    /// <summary>Messages the app asked the SMS composer to open.</summary>
    public IReadOnlyList<SmsRequest> Texted => _requests.Texted;
    /// <summary>Exceptions that escaped the app's code on the UI thread (on a phone: a crash).</summary>
    public IReadOnlyList<string> Crashes { get { lock (_gate) return _crashes.ToList(); } }

    /// <summary>The alert on top (the one <c>ok</c> / <c>cancel</c> answer), or null.</summary>
    public AlertInfo? Alert { get { lock (_gate) return _alerts.LastOrDefault()?.Info; } }
    public IReadOnlyList<AlertInfo> Alerts { get { lock (_gate) return _alerts.Select(a => a.Info).ToList(); } }

    /// <summary>Boots the app on a phone whose data lives in <paramref name="dataDir"/> (else
    /// BATON_DEVICE_DIR, else ~/.baton-device). One phone at a time per process: dispose the
    /// previous one first.</summary>
    public static async Task<Phone> StartAsync(string? dataDir = null, Action<string>? output = null)
    {
        dataDir ??= Environment.GetEnvironmentVariable("BATON_DEVICE_DIR");
        if (string.IsNullOrWhiteSpace(dataDir))
            dataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".baton-device");
        dataDir = Directory.CreateDirectory(dataDir).FullName;
        output ??= Console.WriteLine;

        var phone = new Phone(dataDir, output);
        DeviceServices.Install(dataDir, phone._requests);
        DispatcherProvider.SetCurrent(new UiDispatcherProvider(phone._ui.Dispatcher));
        try
        {
            await phone._ui.InvokeAsync(phone.Boot);
        }
        catch
        {
            phone._ui.Dispose();
            throw;
        }
        await phone.SettleAsync();
        return phone;
    }

    private void Boot()
    {
        _mauiApp = Baton.MauiProgram.CreateMauiApp();
        var services = new PhoneServiceProvider(_mauiApp.Services, ShowAlert, ShowActionSheet, ShowPrompt);
        _context = new MauiContext(services);

        _app = (Application)_mauiApp.Services.GetRequiredService<IApplication>();
        _app.Handler = new StandInElementHandler(_context);

        _window = (Window)((IApplication)_app).CreateWindow(null);
        _window.DescendantAdded += (_, e) =>
        {
            if (e.Element is Page page) Attach(page);
        };
        _window.ModalPushing += (_, e) => Attach(e.Modal);
        _window.ModalPushed += (_, _) => PostSync();
        _window.ModalPopped += (_, _) => PostSync();
        _window.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(Window.Page)) PostSync();
        };
        _window.Handler = new StandInElementHandler(_context);
        ((IWindow)_window).Created();
        ((IWindow)_window).Activated();
        SyncPages();
    }

    // ---- handlers and Shell content, as a platform gives them ----

    private void Attach(Page? page)
    {
        if (page == null) return;
        if (page.Handler == null) page.Handler = new StandInViewHandler(_context);
        switch (page)
        {
            case NavigationPage navigation:
                foreach (var p in navigation.Navigation.NavigationStack) Attach(p);
                break;
            case Shell shell:
                if (_hookedShells.Add(shell))
                {
                    shell.Navigated += (_, _) => PostSync();
                    shell.PropertyChanged += (_, e) =>
                    {
                        if (e.PropertyName == nameof(Shell.CurrentItem)) PostSync();
                    };
                }
                ShowShellContent(shell);
                break;
            case FlyoutPage flyout:
                Attach(flyout.Flyout);
                Attach(flyout.Detail);
                break;
            case TabbedPage tabbed:
                Attach(tabbed.CurrentPage);
                break;
        }
    }

    /// <summary>What a platform does when it shows a Shell: create the current tab's page, and the
    /// pages pushed on that tab.</summary>
    private void ShowShellContent(Shell shell)
    {
        var section = shell.CurrentItem?.CurrentItem;
        if (section?.CurrentItem is IShellContentController content)
            Attach(content.GetOrCreateContent());
        if (section != null)
            foreach (var pushed in section.Navigation.NavigationStack)
                Attach(pushed);
    }

    private void SyncPages()
    {
        Attach(_window.Page);
        foreach (var modal in _window.Navigation.ModalStack) Attach(modal);

        var top = BatonDevice.Screen.TopPage(_window, out _);
        if (top != null && !ReferenceEquals(top, _lastTop))
        {
            _lastTop = top;
            Output($"[phone] shows {top.GetType().Name}");
        }
    }

    private void PostSync()
    {
        if (_syncPosted) return;
        _syncPosted = true;
        _ui.Post(() =>
        {
            _syncPosted = false;
            SyncPages();
        });
    }

    // ---- alerts ----

    private sealed class OpenAlert(AlertInfo info, Func<string, string?, bool> answer)
    {
        public AlertInfo Info { get; } = info;
        /// <summary>Takes "ok", "cancel" or a button's text (and the prompt's text); false when
        /// that is no answer to this alert.</summary>
        public Func<string, string?, bool> Answer { get; } = answer;
        public string? PromptText { get; set; }
    }

    private Task<bool> ShowAlert(Page page, AlertArguments args)
    {
        var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        var buttons = new[] { args.Cancel, args.Accept }.Where(b => b != null).Select(b => b!).ToList();
        Open(new OpenAlert(new AlertInfo("alert", args.Title, args.Message, buttons), (answer, _) =>
        {
            if (answer == "ok" || (args.Accept != null && answer == args.Accept))
                tcs.TrySetResult(args.Accept != null); // a lone button is the cancel button
            else if (answer == "cancel" || answer == args.Cancel)
                tcs.TrySetResult(false);
            else
                return false;
            return true;
        }));
        return tcs.Task;
    }

    private Task<string> ShowActionSheet(Page page, ActionSheetArguments args)
    {
        var tcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        var buttons = new List<string>();
        if (args.Destruction != null) buttons.Add(args.Destruction);
        buttons.AddRange(args.Buttons ?? []);
        if (args.Cancel != null) buttons.Add(args.Cancel);
        Open(new OpenAlert(new AlertInfo("action sheet", args.Title, null, buttons), (answer, _) =>
        {
            if (answer == "cancel") tcs.TrySetResult(args.Cancel!);
            else if (buttons.Contains(answer)) tcs.TrySetResult(answer);
            else return false;
            return true;
        }));
        return tcs.Task;
    }

    private Task<string> ShowPrompt(Page page, PromptArguments args)
    {
        var tcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        var buttons = new[] { args.Cancel, args.Accept }.Where(b => b != null).Select(b => b!).ToList();
        OpenAlert? alert = null;
        alert = new OpenAlert(new AlertInfo("prompt", args.Title, args.Message, buttons), (answer, _) =>
        {
            if (answer == "ok" || answer == args.Accept) tcs.TrySetResult(alert!.PromptText ?? args.InitialValue ?? "");
            else if (answer == "cancel" || answer == args.Cancel) tcs.TrySetResult(null!);
            else return false;
            return true;
        }) { PromptText = args.InitialValue };
        Open(alert);
        return tcs.Task;
    }

    private void Open(OpenAlert alert)
    {
        lock (_gate) _alerts.Add(alert);
        Output($"[phone] {alert.Info.Kind} opens: {alert.Info.Title}");
    }

    private void Answer(string answer)
    {
        OpenAlert? top;
        lock (_gate) top = _alerts.LastOrDefault();
        if (top == null) throw new PhoneCommandException("no alert is open");
        if (!top.Answer(answer, null))
            throw new PhoneCommandException($"'{answer}' does not answer the {top.Info.Kind}; its buttons: {string.Join(", ", top.Info.Buttons)}");
        lock (_gate) _alerts.Remove(top);
    }

    private void ThrowIfAlertOpen()
    {
        var alert = Alert;
        if (alert != null)
            throw new PhoneCommandException($"the {alert.Kind} '{alert.Title}' is open: answer it first (ok / cancel / tap BUTTON)");
    }

    private void OnCrash(Exception e)
    {
        lock (_gate) _crashes.Add(e.ToString());
        Output($"!!! CRASH (on a phone the app would close): {e}");
    }

    // ---- the screen ----

    /// <summary>The screen as printed after each command.</summary>
    public string Screen() => _ui.Invoke(RenderScreen);

    private string RenderScreen()
    {
        SyncPages();
        var sb = new StringBuilder();
        var page = BatonDevice.Screen.TopPage(_window, out var modal);
        if (page == null)
        {
            sb.Append("=== (nothing shown) ===");
        }
        else
        {
            sb.Append("=== ").Append(page.GetType().Name);
            if (!string.IsNullOrEmpty(page.Title)) sb.Append(" \"").Append(page.Title).Append('"');
            if (modal) sb.Append(" (modal)");
            sb.Append(" ===");
            if (!modal && _window.Page is Shell { CurrentItem: { } item } && item.Items.Count > 1)
                sb.Append("\nTabs: ").Append(string.Join(" ", item.Items.Select(s => s == item.CurrentItem ? $"[{s.Title}]" : s.Title)));
            var body = BatonDevice.Screen.Render(_screen.Walk(page));
            if (body.Length > 0) sb.Append('\n').Append(body);
        }
        List<OpenAlert> open;
        lock (_gate) open = _alerts.ToList();
        foreach (var alert in open)
        {
            var info = alert.Info;
            sb.Append("\n--- ").Append(info.Kind).Append(": ").Append(info.Title).Append(" ---");
            if (!string.IsNullOrEmpty(info.Message)) sb.Append('\n').Append(info.Message.Replace("\r\n", "\n"));
            if (info.Kind == "prompt") sb.Append("\ntext: ").Append(alert.PromptText);
            sb.Append('\n').Append(string.Join(" ", info.Buttons.Select(b => $"[{b}]")));
        }
        return sb.ToString();
    }

    private (Page Page, List<ScreenNode> Nodes) Current()
    {
        SyncPages();
        var page = BatonDevice.Screen.TopPage(_window, out _) ?? throw new PhoneCommandException("no page is shown");
        return (page, _screen.Walk(page));
    }

    // ---- shutdown ----

    public async ValueTask DisposeAsync()
    {
        if (_disposed) return;
        _disposed = true;
        try
        {
            await _ui.InvokeAsync(() =>
            {
                if (_window == null) return;
                ((IWindow)_window).Deactivated();
                ((IWindow)_window).Stopped();
                ((IWindow)_window).Destroying();
            }).WaitAsync(TimeSpan.FromSeconds(5));
        }
        catch (Exception e)
        {
            Output($"[phone] window shutdown: {e.GetType().Name}: {e.Message}");
        }
        try
        {
            if (_mauiApp != null) await _mauiApp.DisposeAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(10));
        }
        catch (Exception e)
        {
            Output($"[phone] app shutdown: {e.GetType().Name}: {e.Message}");
        }
        _ui.Dispose();
        if (ReferenceEquals(Application.Current, _app)) Application.Current = null;
    }
}

/// <summary>Counts HTTP requests in flight in this process, from HttpClient's diagnostic events,
/// so the phone can tell when the app is still waiting on the network.</summary>
internal sealed class HttpActivity : IObserver<DiagnosticListener>, IObserver<KeyValuePair<string, object?>>
{
    private int _inFlight;

    public int InFlight => Math.Max(0, Volatile.Read(ref _inFlight));

    public static HttpActivity Start()
    {
        var activity = new HttpActivity();
        DiagnosticListener.AllListeners.Subscribe(activity);
        return activity;
    }

    public void OnNext(DiagnosticListener listener)
    {
        if (listener.Name == "HttpHandlerDiagnosticListener") listener.Subscribe(this);
    }

    public void OnNext(KeyValuePair<string, object?> e)
    {
        if (e.Key == "System.Net.Http.HttpRequestOut.Start") Interlocked.Increment(ref _inFlight);
        else if (e.Key == "System.Net.Http.HttpRequestOut.Stop") Interlocked.Decrement(ref _inFlight);
    }

    public void OnCompleted() { }
    public void OnError(Exception error) { }
}
