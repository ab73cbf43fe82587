// Stands in for the Android phone's device services that MAUI Essentials leaves unimplemented on
// plain net10.0: preferences (a JSON file), device and app info, the app's folders, and the
// launcher, dialer and SMS composer (which only record and print what they were asked to open).
using System.Globalization;
using System.Reflection;
using System.Text.Json;

namespace BatonDevice;

/// <summary>What the app asked the phone to open, in order.</summary>
public sealed class DeviceRequests
{
    private readonly object _gate = new();
    private readonly List<string> _launched = [];
    private readonly List<string> _dialed = [];
    private readonly List<SmsRequest> _texted = [];

    public Action<string> Print { get; set; } = Console.WriteLine;

    public IReadOnlyList<string> Launched { get { lock (_gate) return _launched.ToList(); } }
    public IReadOnlyList<string> Dialed { get { lock (_gate) return _dialed.ToList(); } }
    public IReadOnlyList<SmsRequest> Texted { get { lock (_gate) return _texted.ToList(); } }

    internal void AddLaunch(string target)
    {
        lock (_gate) _launched.Add(target);
        Print($"[phone] launcher opens: {target}");
    }

    internal void AddDial(string number)
    {
        lock (_gate) _dialed.Add(number);
        Print($"[phone] dialer opens: {number}");
    }

    internal void AddSms(SmsRequest sms)
    {
        lock (_gate) _texted.Add(sms);
        Print($"[phone] SMS composer opens: to {string.Join(", ", sms.Recipients)}: {sms.Body}");
    }
}

public sealed record SmsRequest(IReadOnlyList<string> Recipients, string Body);

/// <summary>Sets Essentials' static entry points to this phone's services through their internal
/// SetDefault/SetCurrent, as a platform does at start.</summary>
internal static class DeviceServices
{
    public static void Install(string dataDir, DeviceRequests requests)
    {
        var files = new PhoneFileSystem(Path.Combine(dataDir, "files"), Path.Combine(dataDir, "cache"));
        Set(typeof(Preferences), "SetDefault", new FilePreferences(Path.Combine(dataDir, "preferences.json")));
        Set(typeof(DeviceInfo), "SetCurrent", new PhoneDeviceInfo());
        Set(typeof(AppInfo), "SetCurrent", new PhoneAppInfo());
        Set(typeof(FileSystem), "SetCurrent", files);
        Set(typeof(Launcher), "SetDefault", new PhoneLauncher(requests));
        Set(typeof(PhoneDialer), "SetDefault", new PhoneDialerStandIn(requests));
        Set(typeof(Sms), "SetDefault", new PhoneSms(requests));
    }

    private static void Set(Type type, string method, object implementation)
    {
        var m = type.GetMethod(method, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)
                ?? throw new MissingMethodException(type.FullName, method);
        m.Invoke(null, [implementation]);
    }
}

/// <summary>Android's SharedPreferences: one store per shared name, kept in one JSON file that a
/// later start of the phone reads back.</summary>
internal sealed class FilePreferences : IPreferences
{
    private readonly string _path;
    private readonly object _gate = new();
    private readonly Dictionary<string, Dictionary<string, string>> _stores;

    public FilePreferences(string path)
    {
        _path = path;
        _stores = File.Exists(path)
            ? JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string>>>(File.ReadAllText(path)) ?? []
            : [];
    }

    private Dictionary<string, string> Store(string? sharedName)
    {
        var name = sharedName ?? "";
        if (!_stores.TryGetValue(name, out var store)) _stores[name] = store = [];
        return store;
    }

    public bool ContainsKey(string key, string? sharedName = null)
    {
        lock (_gate) return Store(sharedName).ContainsKey(key);
    }

    public void Remove(string key, string? sharedName = null)
    {
        lock (_gate) { Store(sharedName).Remove(key); Save(); }
    }

    public void Clear(string? sharedName = null)
    {
        lock (_gate) { Store(sharedName).Clear(); Save(); }
    }

    /// <summary>
    /// Any type is stored here as invariant text, whereas MAUI's Preferences throws
    /// NotSupportedException for types outside its supported set (string, bool, int, long, float,
    /// double, DateTime, DateTimeOffset).
    /// </summary>
    public void Set<T>(string key, T value, string? sharedName = null)
    {
        lock (_gate)
        {
            var store = Store(sharedName);
            if (value is null) store.Remove(key); // as on the phone: setting null removes the key
            else store[key] = ToText(value);
            Save();
        }
    }

    public T Get<T>(string key, T defaultValue, string? sharedName = null)
    {
        string? text;
        lock (_gate)
            if (!Store(sharedName).TryGetValue(key, out text)) return defaultValue;
        try { return (T)FromText(text, typeof(T)); }
        catch (Exception e) when (e is FormatException or InvalidCastException or OverflowException) { return defaultValue; }
    }

    private static string ToText(object value) => value switch
    {
        DateTime d => d.ToBinary().ToString(CultureInfo.InvariantCulture),
        DateTimeOffset d => d.ToString("O", CultureInfo.InvariantCulture),
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        _ => value.ToString() ?? ""
    };

    private static object FromText(string text, Type type)
    {
        if (type == typeof(string)) return text;
        if (type == typeof(DateTime)) return DateTime.FromBinary(long.Parse(text, CultureInfo.InvariantCulture));
        if (type == typeof(DateTimeOffset)) return DateTimeOffset.Parse(text, CultureInfo.InvariantCulture);
        return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
    }

    private void Save()
    {
        var tmp = _path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(_stores, new JsonSerializerOptions
        {
            WriteIndented = true,
            Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping
        }));
        File.Move(tmp, _path, overwrite: true);
    }
}

internal sealed class PhoneDeviceInfo : IDeviceInfo
{
    /// <summary>
    /// These are the fixed values of one phone model, whereas MAUI reads them from the running
    /// device.
    /// </summary>
    public string Model => "SM-S918N";
    public string Manufacturer => "samsung";
    public string Name => "Galaxy S23 Ultra";
    public string VersionString => "14";
    public Version Version => new(14, 0);
    public DevicePlatform Platform => DevicePlatform.Android;
    public DeviceIdiom Idiom => DeviceIdiom.Phone;
    public DeviceType DeviceType => DeviceType.Physical;
}

internal sealed class PhoneAppInfo : IAppInfo
{
    public string PackageName => "com.baton.app";
    public string Name => "Baton";
    public string VersionString => "1.0.0";
    public Version Version => new(1, 0, 0);
    public string BuildString => "1";
    /// <summary>
    /// This only prints a line, whereas MAUI on a phone opens the app's system settings screen.
    /// </summary>
    public void ShowSettingsUI() => Console.WriteLine("[phone] app settings screen opens");
    public AppTheme RequestedTheme => AppTheme.Light;
    public AppPackagingModel PackagingModel => AppPackagingModel.Packaged;
    public LayoutDirection RequestedLayoutDirection => LayoutDirection.LeftToRight;
}

internal sealed class PhoneFileSystem : IFileSystem
{
    public PhoneFileSystem(string appData, string cache)
    {
        AppDataDirectory = Directory.CreateDirectory(appData).FullName;
        CacheDirectory = Directory.CreateDirectory(cache).FullName;
    }

    public string CacheDirectory { get; }
    public string AppDataDirectory { get; }

    // The app package's raw assets: whatever was copied next to the program.
    public Task<Stream> OpenAppPackageFileAsync(string filename) =>
        Task.FromResult<Stream>(File.OpenRead(Path.Combine(AppContext.BaseDirectory, filename)));

    public Task<bool> AppPackageFileExistsAsync(string filename) =>
        Task.FromResult(File.Exists(Path.Combine(AppContext.BaseDirectory, filename)));
}

internal sealed class PhoneLauncher(DeviceRequests requests) : ILauncher
{
    /// <summary>
    /// Every URI counts as openable here, whereas MAUI asks Android whether an installed app
    /// handles it, so TryOpenAsync below always records the URI and returns true.
    /// </summary>
    public Task<bool> CanOpenAsync(Uri uri) => Task.FromResult(true);

    public Task<bool> OpenAsync(Uri uri)
    {
        requests.AddLaunch(uri.ToString());
        return Task.FromResult(true);
    }

    public Task<bool> OpenAsync(OpenFileRequest request)
    {
        requests.AddLaunch(request.File?.FullPath ?? "(no file)");
        return Task.FromResult(true);
    }

    public Task<bool> TryOpenAsync(Uri uri) => OpenAsync(uri);
}

internal sealed class PhoneDialerStandIn(DeviceRequests requests) : IPhoneDialer
{
    public bool IsSupported => true;
    /// <summary>
    /// The number is not checked here, unlike MAUI, which throws ArgumentNullException for a null
    /// or blank number.
    /// </summary>
    public void Open(string number) => requests.AddDial(number);
}

internal sealed class PhoneSms(DeviceRequests requests) : ISms
{
    public bool IsComposeSupported => true;

    public Task ComposeAsync(SmsMessage? message)
    {
        requests.AddSms(new SmsRequest(message?.Recipients?.ToList() ?? [], message?.Body ?? ""));
        return Task.CompletedTask;
    }
}
