/*
 * Drives the whole app through AppHarness: it runs screen commands such as "tab" and "tap",
 * answers dialogs in the order they appear, and checks the rendered screen text against the
 * harness's server state read through app.Read. The first test covers the version check, launching
 * the download, and deleting devices. The second covers data reset, a restart, logout and a second
 * login. Each test starts its own harness and disposes it with await using.
 */
using Baton.Model;
using Baton.SQLite;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Baton.Tests;

public sealed class SettingsTests
{
    private static readonly Guid Group = AppHarness.SeedGroup;

    [Fact]
    public async Task Settings_checks_the_latest_version_and_deletes_other_devices_but_not_this_one()
    {
        // The seed adds a second device for the same logon. The list then shows two entries, and
        // deletion has a device other than the current one to remove.
        await using var app = await AppHarness.StartAsync(s => s.Devices.Add(new AccountDevice
        {
            DeviceId = "old-tablet", LogonId = "kimcs", DeviceName = "예전 태블릿", Model = "SM-X200", Platform = "android",
            CreatedAt = new DateTime(2025, 5, 2, 0, 0, 0, DateTimeKind.Utc)
        }));
        await app.LoginToHomeAsync();
        var screen = await app.Run("tab 설정");
        Assert.Contains("#1 Label Galaxy S23 Ultra · android", screen);
        Assert.Contains("#2 Label 예전 태블릿 · android", screen);

        screen = await app.Run("tap 최신 버전 확인");
        Assert.Contains("Label 1.1.0 (Build 2)\nLabel 상태:\nLabel 업데이트 가능", screen);
        Assert.Contains("Button [다운로드 / 업데이트]\n", screen);
        await app.Run("tap 다운로드 / 업데이트");
        // The update button must open exactly one URL on the phone, and it must equal the stored
        // download link for version 1.1.0.
        Assert.Equal(app.Read(s => s.Versions.Single(v => v.Version == "1.1.0").DownloadUrl), Assert.Single(app.Phone.Launched));

        // Entry 1 is the device in use, so deleting it only shows a refusal notice. Entry 2 gets a
        // confirmation dialog instead.
        await app.Run("tap 삭제 1");
        await app.AnswerAsync("현재 사용 중인 장치는 앱에서 삭제할 수 없습니다.");
        await app.Run("tap 삭제 2");
        await app.AnswerAsync("해당 장치를 삭제하시겠습니까?");
        screen = app.Phone.Screen();
        Assert.DoesNotContain("예전 태블릿", screen);
        // After the deletion exactly one device remains for the logon, and its id must match the
        // DeviceId kept in Preferences on this phone.
        Assert.Equal(Preferences.Get("DeviceId", ""), app.Read(s => Assert.Single(s.Devices, d => d.LogonId == "kimcs").DeviceId));

        // No active Android release: the server answers 404.
        app.Read(s => s.Versions.RemoveAll(v => v.Platform == "android"));
        Assert.Contains("Label 상태:\nLabel 최신 정보 없음", await app.Run("tap 최신 버전 확인"));
    }

    [Fact]
    public async Task Data_reset_empties_the_chat_store_and_logout_also_clears_the_login_keys()
    {
        await using var app = await AppHarness.StartAsync();
        await app.LoginToHomeAsync();
        // The context comes from the running app's container, so the test reads the same chat
        // store the app writes.
        var db = app.Phone.MauiApp.Services.GetRequiredService<SQLiteDbContext>();
        Assert.NotEmpty(await db.GetRecentMessagesAsync(Group));

        await app.Run("tab 설정");
        await app.Run("tap 데이터 초기화");
        await app.AnswerAsync("모든 채팅 관련 로컬 데이터를 삭제하고 초기화하시겠습니까?");
        await app.AnswerAsync("채팅 관련 로컬 데이터가 초기화되었습니다.");
        Assert.Empty(await db.GetRecentMessagesAsync(Group));

        // Loading again fills the store, then logout clears it and the login keys.
        await app.RestartPhoneAsync();
        await app.WaitFor("Tabs: [홈]", 60);
        // The restarted phone has a new service container, so the context is fetched again rather
        // than reusing the earlier one.
        db = app.Phone.MauiApp.Services.GetRequiredService<SQLiteDbContext>();
        Assert.NotEmpty(await db.GetRecentMessagesAsync(Group));

        await app.Run("tab 설정");
        await app.Run("tap 로그아웃");
        await app.AnswerAsync("로그아웃 시 채팅 관련 로컬 데이터가 초기화됩니다.");
        await app.AnswerAsync("로그아웃되었습니다.");
        Assert.StartsWith("=== LoginPage", app.Phone.Screen());
        Assert.Empty(await db.GetRecentMessagesAsync(Group));
        foreach (var key in new[] { "LogonId", "DeviceId", "IsLoggedIn" })
            Assert.False(Preferences.ContainsKey(key), key);

        // Another login in the same run shows its own profile and photo, not the previous user's.
        var home = await app.LoginToHomeAsync("leeyh", "leeyh1234!");
        Assert.Contains("Label 이영희\nLabel 기획감사실", home);
        // The regex takes the first image path containing my_profile_. That file's bytes must
        // equal the seeded photo under the new user's key.
        var photo = System.Text.RegularExpressions.Regex.Match(home, @"Image: (\S+my_profile_\S+)").Groups[1].Value;
        Assert.Equal(app.Read(s => s.Photos["LEEYH_002"]), File.ReadAllBytes(photo));
    }
}
