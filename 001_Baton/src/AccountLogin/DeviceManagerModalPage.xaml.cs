/*
 * Shows a modal list of the devices registered under the stored logon id, lets the user delete
 * them, and tells the caller whether to retry. ShowAsync reads the logon id from Preferences,
 * pushes the page inside a NavigationPage, and awaits a TaskCompletionSource that the close,
 * back-key and retry handlers complete. Each time the page appears, LoadAsync clears Devices and
 * refills it from a GET request, and DevicesView is bound to that collection. OnDeleteClicked
 * sends a DELETE for the button's CommandParameter and removes the matching row. Failed requests
 * show the server's message from TryExtractServerMessage or fixed fallback text.
 */
using System.Collections.ObjectModel;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;

namespace Baton.AccountLogin;

public partial class DeviceManagerModalPage : ContentPage
{
    private readonly HttpClient _httpClient;
    private readonly string _logonId;
    /// <summary>
    /// Completed at most once: every handler uses TrySetResult, so only the first of close, back or
    /// retry decides the result that ShowAsync returns.
    /// </summary>
    private readonly TaskCompletionSource<bool> _tcs = new();

    /// <summary>
    /// Bound in the constructor; LoadAsync and OnDeleteClicked change it in place, so the list view
    /// updates without being rebound.
    /// </summary>
    public ObservableCollection<DeviceRow> Devices { get; } = new();

    public sealed class DeviceRow
    {
        public string DeviceId { get; init; } = "";
        public string Title { get; init; } = ""; // deviceName or model
        public string Subtitle { get; init; } = ""; // man/model/platform/os
        public string LastSeen { get; init; } = ""; // 표시용 (lastSeenAt 우선, 없으면 createdAt)
    }

    public DeviceManagerModalPage(HttpClient httpClient, string logonId)
    {
        InitializeComponent();
        _httpClient = httpClient;
        _logonId = logonId;

        DevicesView.ItemsSource = Devices;

        // Appearing can fire more than once, so LoadAsync runs again each time and clears the list
        // first to avoid duplicate rows.
        Appearing += async (_, __) => await LoadAsync();
    }

    public static async Task<bool> ShowAsync(Page parent, HttpClient httpClient)
    {
        var logonId = Preferences.Get("LogonId", null);
        // With no stored logon id the modal is never shown and the caller gets false straight
        // away.
        if (string.IsNullOrWhiteSpace(logonId))
            return false;

        var page = new DeviceManagerModalPage(httpClient, logonId);
        await parent.Navigation.PushModalAsync(new NavigationPage(page));
        // Completes when the close button or the back key sets false or the retry button sets
        // true. The caller re-registers the current device only on true.
        return await page._tcs.Task;
    }

    protected override bool OnBackButtonPressed()
    {
        // The back key closes the modal as the close button does.
        _tcs.TrySetResult(false);
        return base.OnBackButtonPressed();
    }

    private async Task LoadAsync()
    {
        try
        {
            Devices.Clear();

            var url = $"Baton/Devices?logonId={Uri.EscapeDataString(_logonId)}";
            using var res = await _httpClient.GetAsync(url);
            var body = await res.Content.ReadAsStringAsync();

            if (!res.IsSuccessStatusCode)
            {
                await DisplayAlert("오류", TryExtractServerMessage(body) ?? "장치 목록 조회 실패", "확인");
                return;
            }

            using var doc = JsonDocument.Parse(body);
            // Expects a JSON array at the root; any other shape throws and is reported by the
            // catch below.
            foreach (var el in doc.RootElement.EnumerateArray())
            {
                var deviceId = el.GetPropertyOrDefault("deviceId")?.GetString() ?? "";
                var deviceName = el.GetPropertyOrDefault("deviceName")?.GetString();
                var man = el.GetPropertyOrDefault("manufacturer")?.GetString();
                var model = el.GetPropertyOrDefault("model")?.GetString();
                var platform = el.GetPropertyOrDefault("platform")?.GetString();
                var os = el.GetPropertyOrDefault("osVersion")?.GetString();

                var lastSeen = el.GetPropertyOrDefault("lastSeenAt")?.GetDateTimeOrNull();
                var createdAt = el.GetPropertyOrDefault("createdAt")?.GetDateTimeOrNull();

                // The title falls back from deviceName to model to a fixed placeholder when both
                // are blank or missing.
                var title = !string.IsNullOrWhiteSpace(deviceName) ? deviceName :
                            (!string.IsNullOrWhiteSpace(model) ? model : "(이름 없음)");

                // Removes separators left by empty parts. Example with manufacturer and os
                // missing: " / M / P / " first trims to "/ M / P /", then Trim('/') and Trim give
                // "M / P".
                var subtitle = $"{man} / {model} / {platform} / {os}".Replace(" /  /", " /").Trim().Trim('/').Trim();
                // lastSeenAt is preferred over createdAt, and the row shows an empty string when
                // neither is present.
                var seen = lastSeen is not null ? $"최근 사용: {lastSeen:yyyy-MM-dd HH:mm}" :
                           createdAt is not null ? $"등록: {createdAt:yyyy-MM-dd HH:mm}" :
                           "";

                Devices.Add(new DeviceRow
                {
                    DeviceId = deviceId,
                    Title = title,
                    Subtitle = subtitle,
                    LastSeen = seen
                });
            }
        }
        catch (Exception ex)
        {
            await DisplayAlert("오류", ex.Message, "확인");
        }
    }

    private async void OnDeleteClicked(object? sender, EventArgs e)
    {
        if (sender is not Button btn) return;
        // The button's CommandParameter must carry the row's device id; a missing or blank id does
        // nothing.
        if (btn.CommandParameter is not string deviceId || string.IsNullOrWhiteSpace(deviceId)) return;

        var confirm = await DisplayAlert("삭제 확인", "해당 장치를 삭제하시겠습니까?", "삭제", "취소");
        if (!confirm) return;

        try
        {
            var url = $"Baton/Devices/{Uri.EscapeDataString(deviceId)}?logonId={Uri.EscapeDataString(_logonId)}";
            using var res = await _httpClient.DeleteAsync(url);
            var body = await res.Content.ReadAsStringAsync();

            if (!res.IsSuccessStatusCode)
            {
                await DisplayAlert("오류", TryExtractServerMessage(body) ?? "장치 삭제 실패", "확인");
                return;
            }

            // Only the deleted row is removed locally, without reloading the list from the server.
            var row = Devices.FirstOrDefault(d => d.DeviceId == deviceId);
            if (row is not null) Devices.Remove(row);
        }
        catch (Exception ex)
        {
            await DisplayAlert("오류", ex.Message, "확인");
        }
    }

    private async void OnCloseClicked(object? sender, EventArgs e)
    {
        // The result is set before popping, so the awaiting caller receives false even if
        // PopModalAsync fails.
        _tcs.TrySetResult(false);
        await Navigation.PopModalAsync();
    }

    private async void OnRetryClicked(object? sender, EventArgs e)
    {
        _tcs.TrySetResult(true);
        await Navigation.PopModalAsync();
    }

    private static string? TryExtractServerMessage(string body)
    {
        // Returns null on any fallback path, so callers can use ?? to supply their own text.
        if (string.IsNullOrWhiteSpace(body)) return null;
        try
        {
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            // Checks message, then detail, then title, and returns the first one that is a JSON
            // string.
            if (root.TryGetProperty("message", out var msgEl) && msgEl.ValueKind == JsonValueKind.String)
                return msgEl.GetString();

            if (root.TryGetProperty("detail", out var detEl) && detEl.ValueKind == JsonValueKind.String)
                return detEl.GetString();

            if (root.TryGetProperty("title", out var titleEl) && titleEl.ValueKind == JsonValueKind.String)
                return titleEl.GetString();
        }
        catch { }

        return null;
    }
}
