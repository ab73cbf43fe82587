/*
 * Walks the login page with three attempts. Without the consent checkbox the app alerts and stays
 * logged out. A wrong password shows the server's refusal and keeps the login page. A correct one
 * stores the logged-in flag and the id in Preferences and reaches the home tab.
 */
using Xunit;

namespace Baton.Tests;

public sealed class LoginTests
{
    [Fact]
    public async Task Login_needs_consent_shows_the_servers_refusal_and_stores_a_good_login()
    {
        await using var app = await AppHarness.StartAsync();

        await app.Run("type idEntry kimcs");
        await app.Run("type passwordEntry kimcs1234!");
        await app.Run("tap 로그인");
        await app.AnswerAsync("개인정보 수집 및 이용에 동의하셔야 합니다.");
        Assert.False(Preferences.Get("IsLoggedIn", false));

        await app.Run("check agreementCheckBox");
        await app.Run("type passwordEntry wrong");
        await app.Run("tap 로그인");
        await app.AnswerAsync("ID 또는 비밀번호가 올바르지 않습니다.");
        Assert.Contains("=== LoginPage", app.Phone.Screen());
        Assert.False(Preferences.Get("IsLoggedIn", false));

        await app.Run("type passwordEntry kimcs1234!");
        var screen = await app.Run("tap 로그인");
        Assert.DoesNotContain("=== LoginPage", screen);
        Assert.True(Preferences.Get("IsLoggedIn", false));
        // The stored id is the one typed in.
        Assert.Equal("kimcs", Preferences.Get("LogonId", ""));
        await app.WaitFor("Tabs: [홈]", 60);
    }
}
