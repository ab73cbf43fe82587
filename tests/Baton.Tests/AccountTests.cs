using Baton.SQLite;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Baton.Tests;

public sealed class AccountTests
{
    /// <summary>
    /// Room ids of the seed's DM and group room, used to check what history the start-up sync
    /// stored on the phone.
    /// </summary>
    private static readonly Guid Dm = AppHarness.SeedDm;
    private static readonly Guid Group = AppHarness.SeedGroup;

    [Fact]
    public async Task First_password_change_refuses_a_mismatch_then_stores_the_new_password_and_loads_the_app()
    {
        await using var app = await AppHarness.StartAsync();
        await app.LoginAsync("choims", "choims1234!");
        await app.WaitFor("=== FirstTimePasswordChangePage");

        await app.Run("type newPasswordEntry newpass1!");
        await app.Run("type confirmPasswordEntry newpass2!");
        await app.Run("tap 비밀번호 변경");
        await app.AnswerAsync("비밀번호가 일치하지 않습니다.");
        // The mismatched pair is refused, so the account's FirstChangePassword flag stays false on
        // the server.
        Assert.False(app.Read(s => s.FindAccount("choims")!.FirstChangePassword));

        // Only the confirmation is retyped; the new-password entry still holds newpass1!.
        await app.Run("type confirmPasswordEntry newpass1!");
        await app.Run("tap 비밀번호 변경");
        await app.AnswerAsync("비밀번호가 변경되었습니다.");
        await app.WaitFor("Tabs: [홈]", 60);
        Assert.True(app.Read(s => s.FindAccount("choims")!.FirstChangePassword));

        // The next login, with the new password, goes straight to loading.
        Preferences.Set("IsLoggedIn", false);
        // With IsLoggedIn cleared, the restarted phone shows the login page instead of going
        // straight in.
        await app.RestartPhoneAsync();
        var screen = await app.LoginAsync("choims", "newpass1!");
        // Once the flag is true, login skips the password change page.
        Assert.DoesNotContain("FirstTimePasswordChangePage", screen);
        await app.WaitFor("Tabs: [홈]", 60);
    }

    [Fact]
    public async Task Start_up_loads_org_registers_device_and_push_id_syncs_chat_and_a_restart_reuses_the_device()
    {
        await using var app = await AppHarness.StartAsync();
        var home = await app.LoginToHomeAsync();
        Assert.Contains("Label 김철수", home);
        Assert.Contains("Label 건설교통국", home);
        // Tapping a department node lists its members on the home screen.
        Assert.Contains("Label 이영희", await app.Run("tap 기획감사실"));

        // Exactly one kimcs device after the first start, and its id is the one the phone saved.
        var device = Assert.Single(app.Read(s => s.Devices.Where(d => d.LogonId == "kimcs").ToList()));
        Assert.Equal(device.DeviceId, Preferences.Get("DeviceId", ""));
        Assert.Equal("SM-S918N", device.Model);
        Assert.Equal(OneSignalSDK.DotNet.OneSignal.User.PushSubscription!.Id, app.Read(_ => device.PushToken));

        var db = app.Phone.MauiApp.Services.GetRequiredService<SQLiteDbContext>();
        // The sync stored the DM's messages with server sequences 1 to 4, in that order, and five
        // messages of the group room.
        Assert.Equal(new long[] { 1, 2, 3, 4 }, (await db.GetRecentMessagesAsync(Dm)).Select(m => m.ServerSeq));
        Assert.Equal(5, (await db.GetRecentMessagesAsync(Group)).Count);

        await app.RestartPhoneAsync();
        await app.WaitFor("Tabs: [홈]", 60);
        // The restart reuses the saved DeviceId, so the count stays at one and no second device is
        // registered.
        Assert.Equal(1, app.Read(s => s.Devices.Count(d => d.LogonId == "kimcs")));
        Assert.Equal(device.DeviceId, Preferences.Get("DeviceId", ""));
    }

    [Fact]
    public async Task Device_quota_opens_the_device_manager_where_deleting_the_other_device_lets_this_phone_register()
    {
        await using var app = await AppHarness.StartAsync();
        await app.LoginAsync("jungdh", "jungdh1234!");
        // jungdh is at its device quota, so login opens the device manager listing its existing
        // device.
        Assert.Contains("Label 정다현의 Galaxy S21", await app.WaitFor("=== DeviceManagerModalPage"));

        await app.Run("tap 삭제");
        await app.AnswerAsync("해당 장치를 삭제하시겠습니까?");
        // After the delete is confirmed, the list is empty and this phone can take the free slot.
        Assert.Contains("DevicesView: 0 items", app.Phone.Screen());
        await app.Run("tap 현재기기 등록");
        await app.WaitFor("Tabs: [홈]", 60);

        var device = Assert.Single(app.Read(s => s.Devices.Where(d => d.LogonId == "jungdh").ToList()));
        Assert.Equal("SM-S918N", device.Model);
        Assert.Equal(device.DeviceId, Preferences.Get("DeviceId", ""));
    }

    [Fact]
    public async Task Closing_the_device_manager_returns_to_a_login_that_opens_the_first_password_change()
    {
        await using var app = await AppHarness.StartAsync();
        await app.LoginAsync("jungdh", "jungdh1234!");
        await app.WaitFor("=== DeviceManagerModalPage");

        // The back key cancels as the close button does.
        await app.Run("back");
        await app.AnswerAsync("장치 관리가 취소되었습니다.");
        // The cancel alert returns to the login page, so the same login reopens the manager.
        await app.LoginAsync("jungdh", "jungdh1234!");
        await app.WaitFor("=== DeviceManagerModalPage");

        await app.Run("tap 닫기");
        await app.AnswerAsync("장치 관리가 취소되었습니다.");
        Assert.StartsWith("=== LoginPage", app.Phone.Screen());
        // Closing deleted nothing and registered nothing: jungdh still has one device, with that
        // fixed id.
        Assert.Equal("3f6c1a52-8d4e-4b1f-9a7e-2c5d0b8e41a7", app.Read(s => Assert.Single(s.Devices, d => d.LogonId == "jungdh").DeviceId));

        // A cancelled device manager does not stop another account from logging in on the same
        // phone.
        await app.LoginAsync("choims", "choims1234!");
        await app.WaitFor("=== FirstTimePasswordChangePage");
    }
}
