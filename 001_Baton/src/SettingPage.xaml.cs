/*
 * Shows the installed app version, asks a server for the latest release of this platform, and
 * manages local chat data, logout, and the server-side device list tied to the stored login id.
 * CheckLatestAsync fills the _latest*, _downloadUrl and _mandatory fields, which IsUpdateAvailable
 * and the download button use afterwards. Device rows flow from the server as DeviceDto, are
 * turned into display rows by DeviceRow.From, and go into one observable collection bound in the
 * constructor, so Clear/Add/Remove update the list view directly. Both server calls use relative
 * routes and need HttpClient.BaseAddress to be set.
 */
using System.Collections.ObjectModel;
using System.Net;
using System.Net.Http.Json;
using System.Net.Http.Headers;
using System.Text.Json;
using Baton.SQLite;
using Baton.ViewModels;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Storage;

namespace Baton;

public partial class SettingPage : ContentPage
{
    private readonly SQLiteDbContext _db;
    private readonly HttpClient _http;

    // 최신 버전 조회 결과 캐시
    private string? _latestVersion;
    /// <summary>
    /// Falls back to 0 when the response has no numeric "build" that fits in an int, so a
    /// build-less release only wins on its version string.
    /// </summary>
    private int _latestBuild;
    private string? _downloadUrl;
    /// <summary>
    /// True only for a JSON literal true; a string "true" or the number 1 counts as not mandatory.
    /// </summary>
    private bool _mandatory;

    // 장치 목록
    private readonly ObservableCollection<DeviceRow> _devices = [];

    public SettingPage(AppSettingViewModel viewModel, SQLiteDbContext db, HttpClient http)
    {
        InitializeComponent();
        BindingContext = viewModel;
        _db = db;
        _http = http;
        // Bound once; the readonly collection is never replaced, only cleared and refilled, so the
        // binding stays valid.
        DevicesCollection.ItemsSource = _devices;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        SetCurrentVersionUi();
        // Not awaited, so the page shows at once; the device list reloads every time the page
        // appears, including on navigating back.
        _ = LoadDevicesAsync(); // 비동기 실행 (UI 블로킹 방지)
    }

    // =============================
    // 버전 관리
    // =============================

    private void SetCurrentVersionUi()
    {
        try
        {
            var cur = AppInfo.Current.VersionString; // e.g. "1.0.0"
            var build = AppInfo.Current.BuildString; // e.g. "1"
            CurrentVersionLabel.Text = $"{cur} (Build {build})";
            Preferences.Set("CurrentAppVersion", cur);
            Preferences.Set("CurrentAppBuild", build);
        }
        catch (Exception)
        {
            CurrentVersionLabel.Text = "버전 정보 조회 실패";
        }
    }

    private string ResolvePlatformName()
    {
        var platform = DeviceInfo.Current.Platform;
        if (platform == DevicePlatform.Android)
            return "Android";
        if (platform == DevicePlatform.iOS)
            return "iOS";
        if (platform == DevicePlatform.WinUI)
            return "Windows";
        // Any other platform (e.g. MacCatalyst) falls back to "Android", so the query always
        // carries a platform value.
        return "Android";
    }

    private async void OnCheckLatestClicked(object? sender, EventArgs e)
    {
        await CheckLatestAsync();
    }

    private async Task CheckLatestAsync()
    {
        if (_http.BaseAddress == null)
        {
            await DisplayAlert("오류", "HttpClient BaseAddress가 설정되어 있지 않습니다.", "확인");
            return;
        }

        // Disabling the check button while busy stops repeated taps from starting overlapping
        // requests; the finally block always re-enables it.
        ToggleBusy(true);
        try
        {
            var platformName = ResolvePlatformName();
            var route = $"Update/Latest?platform={platformName}";

            UpdateStatusLabel.Text = "조회 중...";
            UpdateStatusLabel.TextColor = Colors.Gray;

            HttpResponseMessage res;
            try
            {
                // Only transport failures (DNS, timeout, no connection) are caught here; HTTP
                // error statuses are handled below.
                res = await _http.GetAsync(route);
            }
            catch (Exception netEx)
            {
                UpdateStatusLabel.Text = "네트워크 오류";
                UpdateStatusLabel.TextColor = Colors.OrangeRed;
                await DisplayAlert("오류", $"네트워크 오류: {netEx.Message}", "확인");
                return;
            }

            // A 404 means the server has no release for this platform; it is shown as neutral and
            // leaves cached fields and labels from any earlier lookup untouched.
            if (res.StatusCode == HttpStatusCode.NotFound)
            {
                UpdateStatusLabel.Text = "최신 정보 없음";
                UpdateStatusLabel.TextColor = Colors.Gray;
                return;
            }
            // Any other non-success status throws here and ends in the outer catch, which shows
            // "오류".
            res.EnsureSuccessStatusCode();

            await using var stream = await res.Content.ReadAsStreamAsync();
            using var doc = await JsonDocument.ParseAsync(stream);

            // "version" is required: a missing property throws KeyNotFoundException and falls to
            // the outer catch.
            _latestVersion = doc.RootElement.GetProperty("version").GetString();
            _latestBuild = doc.RootElement.TryGetProperty("build", out var b) && b.TryGetInt32(out var bv) ? bv : 0;
            _mandatory = doc.RootElement.TryGetProperty("mandatory", out var m) && m.ValueKind == JsonValueKind.True;
            _downloadUrl = doc.RootElement.TryGetProperty("downloadUrl", out var url) ? url.GetString() : null;

            var releaseNotes = doc.RootElement.TryGetProperty("releaseNotes", out var rn)
                ? rn.GetString()
                : null;

            LatestVersionLabel.Text = $"{_latestVersion} (Build {_latestBuild})";
            MandatoryLabel.Text = _mandatory ? "예 (강제)" : "아니오";
            MandatoryLabel.TextColor = _mandatory ? Colors.Red : Colors.Gray;

            // Whitespace-only notes hide the frame as if none were sent.
            if (!string.IsNullOrWhiteSpace(releaseNotes))
            {
                ReleaseNotesLabel.Text = releaseNotes;
                ReleaseNotesFrame.IsVisible = true;
            }
            else
            {
                ReleaseNotesFrame.IsVisible = false;
            }

            // 최신 정보 저장 (로컬에 캐시)
            if (!string.IsNullOrWhiteSpace(_latestVersion))
            {
                // Cached only when a non-blank version came back, so an empty response cannot
                // overwrite a good cached release.
                Preferences.Set("LatestAppVersion", _latestVersion);
                Preferences.Set("LatestAppBuild", _latestBuild);
                Preferences.Set("LatestReleaseNotes", releaseNotes ?? "");
                Preferences.Set("LatestMandatory", _mandatory);
            }

            if (IsUpdateAvailable(_latestVersion, _latestBuild))
            {
                UpdateStatusLabel.Text = _mandatory ? "업데이트 필요 (강제)" : "업데이트 가능";
                UpdateStatusLabel.TextColor = _mandatory ? Colors.Red : Colors.Green;
                DownloadButton.IsEnabled = true;
            }
            else
            {
                UpdateStatusLabel.Text = "최신 상태";
                UpdateStatusLabel.TextColor = Colors.Green;
                DownloadButton.IsEnabled = false;
            }
        }
        catch (Exception ex)
        {
            UpdateStatusLabel.Text = "오류";
            UpdateStatusLabel.TextColor = Colors.OrangeRed;
            await DisplayAlert("오류", $"최신 정보 조회 중 오류:\n{ex.Message}", "확인");
        }
        finally
        {
            ToggleBusy(false);
        }
    }

    private bool IsUpdateAvailable(string? latestVersion, int latestBuild)
    {
        // Versions are compared first and the build number only breaks ties. Example: installed
        // "1.2.0" build "7" and latest "1.2.0" build 8 compare equal, then 8 > 7 gives true.
        if (string.IsNullOrWhiteSpace(latestVersion))
            return false;

        var curAppVersion = AppInfo.Current.VersionString;
        System.Version.TryParse(curAppVersion, out var curVer);
        System.Version.TryParse(latestVersion, out var latestVer);

        // If either string fails to parse (e.g. "1.2.0-beta"), the version step is skipped and the
        // build alone decides. Note that System.Version treats missing parts as lower: server
        // "1.2" vs installed "1.2.0" counts as older and returns false.
        if (curVer != null && latestVer != null)
        {
            if (latestVer > curVer) return true;
            if (latestVer < curVer) return false;
        }

        var curBuildStr = AppInfo.Current.BuildString;
        if (int.TryParse(curBuildStr, out var curBuild))
        {
            return latestBuild > curBuild;
        }

        // A non-numeric installed build string never reports an update.
        return false;
    }

    private void ToggleBusy(bool busy)
    {
        VersionBusyIndicator.IsVisible = busy;
        VersionBusyIndicator.IsRunning = busy;
        CheckLatestButton.IsEnabled = !busy;
    }

    private async void OnDownloadClicked(object? sender, EventArgs e)
    {
        try
        {
            // Errors from parsing the URL and from launching it are both reported by the alert
            // below.
            await Launcher.OpenAsync(new Uri(_downloadUrl!));
        }
        catch (Exception ex)
        {
            await DisplayAlert("오류", $"브라우저 실행 실패: {ex.Message}", "확인");
        }
    }

    // =============================
    // 데이터/로그인 관리
    // =============================

    private async Task<bool> ClearLocalChatDataAsync(bool showAlert = true)
    {
        try
        {
            await _db.ClearAllDataAsync();
            // Logout passes false so it can show its own single completion message instead.
            if (showAlert)
                await DisplayAlert("완료", "채팅 관련 로컬 데이터가 초기화되었습니다.", "확인");
            return true;
        }
        catch (Exception ex)
        {
            if (showAlert)
                await DisplayAlert("오류", $"데이터 초기화 실패:\n{ex.Message}", "확인");
            return false;
        }
    }

    private async void OnClearDataClicked(object? sender, EventArgs e)
    {
        var confirm = await DisplayAlert("확인", "모든 채팅 관련 로컬 데이터를 삭제하고 초기화하시겠습니까?", "예", "아니오");
        if (!confirm) return;

        await ClearLocalChatDataAsync();
    }

    private async void OnLogoutClicked(object? sender, EventArgs e)
    {
        var confirm = await DisplayAlert("로그아웃", "로그아웃 시 채팅 관련 로컬 데이터가 초기화됩니다. 진행할까요?", "예", "취소");
        if (!confirm) return;

        // The result is not checked, so login keys are removed even when clearing local data
        // failed.
        await ClearLocalChatDataAsync(showAlert: false);

        // 로그인 관련 설정 초기화
        string[] keysToClear = { "IsLoggedIn", "LogonId", "UsrId", "DeviceId", "SubscriptionId" };
        // Removing DeviceId and LogonId here also turns off the current-device guard and the
        // device list until the next login stores them again.
        foreach (var key in keysToClear)
        {
            if (Preferences.ContainsKey(key))
                Preferences.Remove(key);
        }

        await DisplayAlert("완료", "로그아웃되었습니다.", "확인");

        try
        {
            // The "//" prefix is an absolute Shell route, which replaces the navigation stack so
            // Back cannot return to this page.
            await Shell.Current.GoToAsync("//LoginPage");
        }
        catch
        {
            // OS에 따라 경로 다를 수 있음. 실패 시 앱 재시작 안내 대신 조용히 무시.
        }
    }

    // =============================
    // 내 장치 관리
    // =============================

    private sealed class DeviceDto
    {
        /// <summary>
        /// The default serializer options used in LoadDevicesAsync match names case-sensitively, so
        /// these names must equal the server's JSON keys exactly.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("deviceId")]
        public string deviceId { get; set; } = "";

        [System.Text.Json.Serialization.JsonPropertyName("deviceName")]
        public string? deviceName { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("manufacturer")]
        public string? manufacturer { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("model")]
        public string? model { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("osVersion")]
        public string? osVersion { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("platform")]
        public string? platform { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("appVersion")]
        public string? appVersion { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("appBuild")]
        public int? appBuild { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("isMobile")]
        public bool isMobile { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("activated")]
        public bool activated { get; set; }

        /// <summary>
        /// Non-nullable, so it is the fallback timestamp for sorting and display when lastSeenAt is
        /// null.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("createdAt")]
        public DateTime createdAt { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("lastSeenAt")]
        public DateTime? lastSeenAt { get; set; }
    }

    private sealed class DeviceRow
    {
        public string deviceId { get; init; } = "";
        public string title { get; init; } = "";
        public string subtitle { get; init; } = "";
        public string lastSeen { get; init; } = "";

        public static DeviceRow From(DeviceDto d)
        {
            // Missing fields get placeholders. Example: name "Phone", platform null, model "X1",
            // osVersion "14", appVersion "1.0", appBuild 12 gives title "Phone · unknown" and
            // subtitle "X1 / OS 14 · App 1.0 (b12)".
            var name = string.IsNullOrWhiteSpace(d.deviceName) ? "(이름 없음)" : d.deviceName!;
            var plat = d.platform ?? "unknown";
            var model = d.model ?? "unknown";
            var osv = d.osVersion ?? "";
            var appv = d.appVersion ?? "";
            var build = d.appBuild is null ? "" : $" (b{d.appBuild})";

            // ToLocalTime treats a DateTime of Unspecified kind (a JSON timestamp without offset)
            // as UTC before converting.
            var last = (d.lastSeenAt ?? d.createdAt).ToLocalTime().ToString("yyyy-MM-dd HH:mm");

            return new DeviceRow
            {
                deviceId = d.deviceId,
                title = $"{name} · {plat}",
                subtitle = $"{model} / OS {osv} · App {appv}{build}",
                lastSeen = $"마지막 접속: {last}",
            };
        }
    }

    private void ToggleDevicesBusy(bool busy)
    {
        DevicesBusyIndicator.IsVisible = busy;
        DevicesBusyIndicator.IsRunning = busy;
    }

    /// <summary>
    /// 서버에서 로그인한 계정(logonId)에 묶인 디바이스 목록을 불러옴.
    /// </summary>
    private async Task LoadDevicesAsync()
    {
        if (_http.BaseAddress == null)
        {
            await DisplayAlert("오류", "HttpClient BaseAddress가 설정되어 있지 않습니다.", "확인");
            return;
        }

        // Preferences에서 로그인 아이디 가져오기
        var logonId = Preferences.Get("LogonId", null);
        // Without a stored login id the list cannot be scoped to an account, so no request is
        // made.
        if (string.IsNullOrWhiteSpace(logonId))
        {
            await DisplayAlert("오류", "로그인 정보가 없습니다.", "확인");
            return;
        }

        ToggleDevicesBusy(true);
        try
        {
            // Escaping keeps ids with "&" or spaces from breaking the query string.
            var route = $"Baton/Devices?logonId={Uri.EscapeDataString(logonId)}";
            var res = await _http.GetAsync(route);
            res.EnsureSuccessStatusCode();

            await using var stream = await res.Content.ReadAsStreamAsync();
            var list = await System.Text.Json.JsonSerializer.DeserializeAsync<List<DeviceDto>>(stream);

            // Cleared only after a successful request and parse, so a failed refresh keeps the old
            // rows; a JSON null body leaves the list empty.
            _devices.Clear();
            if (list != null)
            {
                // 최근 접속 순으로 정렬
                foreach (var d in list.OrderByDescending(x => x.lastSeenAt ?? x.createdAt))
                    _devices.Add(DeviceRow.From(d));
            }
        }
        catch (Exception ex)
        {
            await DisplayAlert("오류", $"장치 목록 조회 실패:\n{ex.Message}", "확인");
        }
        finally
        {
            ToggleDevicesBusy(false);
        }
    }

    private async void OnRefreshDevicesClicked(object? sender, EventArgs e)
    {
        await LoadDevicesAsync();
    }

    private async void OnDeleteDeviceClicked(object? sender, EventArgs e)
    {
        // The row's button must carry the device id string as CommandParameter; anything else is
        // ignored silently.
        if (sender is not Button btn || btn.CommandParameter is not string deviceId || string.IsNullOrWhiteSpace(deviceId))
            return;

        // 로컬 보호: 현재 디바이스는 삭제 막기
        var current = Preferences.Get("DeviceId", null);
        // Compared case-insensitively, matching the removal lookup below, so the current device is
        // blocked regardless of letter case in the id.
        if (!string.IsNullOrEmpty(current) && string.Equals(current, deviceId, StringComparison.OrdinalIgnoreCase))
        {
            await DisplayAlert("안내", "현재 사용 중인 장치는 앱에서 삭제할 수 없습니다.", "확인");
            return;
        }

        var confirm = await DisplayAlert("삭제 확인", "해당 장치를 삭제하시겠습니까?", "삭제", "취소");
        if (!confirm) return;

        var logonId = Preferences.Get("LogonId", null);
        if (string.IsNullOrWhiteSpace(logonId))
        {
            await DisplayAlert("오류", "로그인 정보가 없습니다.", "확인");
            return;
        }

        ToggleDevicesBusy(true);
        try
        {
            var route = $"Baton/Devices/{Uri.EscapeDataString(deviceId)}?logonId={Uri.EscapeDataString(logonId)}";
            var res = await _http.DeleteAsync(route);
            if (!res.IsSuccessStatusCode)
            {
                // The server's error body, if any, is shown to the user as-is.
                var err = await res.Content.ReadAsStringAsync();
                await DisplayAlert("오류", string.IsNullOrWhiteSpace(err) ? "장치 삭제 실패" : err, "확인");
                return;
            }

            // Removes the row locally instead of reloading, which saves a second request; a
            // missing row (already refreshed away) is simply skipped.
            var toRemove = _devices.FirstOrDefault(x => string.Equals(x.deviceId, deviceId, StringComparison.OrdinalIgnoreCase));
            if (toRemove != null) _devices.Remove(toRemove);
        }
        catch (Exception ex)
        {
            await DisplayAlert("오류", $"장치 삭제 실패:\n{ex.Message}", "확인");
        }
        finally
        {
            ToggleDevicesBusy(false);
        }
    }
}
