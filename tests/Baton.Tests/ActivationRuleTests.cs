/*
 * Calls Active.CheckAndRegisterAsync directly through an HttpClient whose handler answers each API
 * path with a chosen status and body and records the calls and request bodies. This fixes which
 * endpoints the check calls for a given saved DeviceId and how it reads success and error bodies.
 * The last two tests use the full app to check the settings page's update comparison and how
 * device rows are written in the device manager and in settings.
 */
using System.Net;
using Baton.Loading;
using Baton.Model;
using Baton.Model.Versioning;
using Xunit;

namespace Baton.Tests;

/// <summary>Active.CheckAndRegisterAsync against chosen answers; SettingPage's update and device-row rules.</summary>
public sealed class ActivationRuleTests
{
    /// <summary>
    /// Paths as Answers sees them, with the leading slash stripped.
    /// </summary>
    private const string Uuid = "Baton/CheckDeviceUuid", ModelCheck = "Baton/CheckDeviceModel",
        Register = "Baton/RegisterDeviceInfo", ActiveCheck = "Baton/ActiveDeviceCheck";
    private const string NeedInfo = """{"needDeviceInfo":true}""";

    /// <summary>
    /// Every request is recorded in Calls in order. A path with no answer throws at the dictionary
    /// lookup, and any unexpected call also shows up in the order assertions.
    /// </summary>
    private sealed class Answers(Dictionary<string, (int Status, string Body)> answers) : HttpMessageHandler
    {
        public List<string> Calls { get; } = new();
        public Dictionary<string, string> Sent { get; } = new();

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            var path = request.RequestUri!.AbsolutePath.TrimStart('/');
            Calls.Add(path);
            // Sent keeps only the last body per path, and reading it assumes every request has
            // content.
            Sent[path] = await request.Content!.ReadAsStringAsync(ct);
            var (status, body) = answers[path];
            return new HttpResponseMessage((HttpStatusCode)status) { Content = new StringContent(body) };
        }
    }

    /// <summary>
    /// The error is null only when the check returns true. A false return fails Assert.True inside
    /// the try, and that exception comes back as the error.
    /// </summary>
    private static async Task<(Exception? Error, Answers Server)> CheckAsync(params (string Path, int Status, string Body)[] answers)
    {
        var server = new Answers(answers.ToDictionary(a => a.Path, a => (a.Status, a.Body)));
        var client = new HttpClient(server) { BaseAddress = new Uri("http://baton.test/") };
        try
        {
            Assert.True(await new Active(client).CheckAndRegisterAsync());
            return (null, server);
        }
        catch (Exception e) { return (e, server); }
    }

    [Fact]
    public async Task Saved_device_id_check_takes_empty_bare_true_and_success_bodies_and_refuses_the_rest()
    {
        await using var app = await AppHarness.StartAsync();
        Preferences.Set("LogonId", "kimcs");
        Preferences.Set("DeviceId", "dev-1");

        // Accepted bodies are: empty, bare true, quoted "true", and a success field whose key may
        // be in any casing and whose value may be boolean or string. Each ends after the single
        // UUID check.
        foreach (var body in new[] { "", "true", "\"true\"", """{"success":true}""", """{"SUCCESS":"true"}""" })
        {
            var (error, server) = await CheckAsync((Uuid, 200, body));
            Assert.Null(error);
            Assert.Equal([Uuid], server.Calls);
        }

        // Refusals carry the server's message when the body has one, and otherwise the fixed
        // fallback text, even for a 200 with success false.
        foreach (var (status, body, message) in new[]
        {
            (200, """{"Success":"false"}""", "장치 활성화 확인 실패"),
            (200, """{"success":false,"message":"비활성화된 장치입니다."}""", "비활성화된 장치입니다."),
            (400, """{"message":"다른 계정에 등록된 장치입니다."}""", "다른 계정에 등록된 장치입니다."),
            (500, "", "장치 활성화 확인 실패"),
        })
        {
            var (error, server) = await CheckAsync((Uuid, status, body));
            Assert.Equal(message, error?.Message);
            Assert.Equal([Uuid], server.Calls);
        }
    }

    [Fact]
    public async Task Need_device_info_registers_this_phone_and_keeps_the_issued_id_while_a_known_model_needs_no_registration()
    {
        await using var app = await AppHarness.StartAsync();
        Preferences.Set("LogonId", "kimcs");
        Preferences.Set("DeviceId", "stale-id");

        // The stale id gets the need-info answer, so the check falls through to the model check,
        // registration and the active check. The issued id replaces the stale one.
        var (error, server) = await CheckAsync((Uuid, 200, NeedInfo), (ModelCheck, 200, NeedInfo),
            (Register, 200, """{"deviceId":"new-id"}"""), (ActiveCheck, 200, """{"success":true}"""));
        Assert.Null(error);
        Assert.Equal([Uuid, ModelCheck, Register, ActiveCheck], server.Calls);
        Assert.Equal("new-id", Preferences.Get("DeviceId", ""));
        Assert.Contains("\"deviceModel\":\"SM-S918N\"", server.Sent[Register]);

        Preferences.Remove("DeviceId");
        (error, server) = await CheckAsync((ModelCheck, 200, """{"success":true}"""));
        Assert.Null(error);
        Assert.Equal([ModelCheck], server.Calls);
    }

    [Fact]
    public async Task Registration_409_is_capacity_exceeded_and_other_failures_a_plain_exception_with_the_servers_message()
    {
        await using var app = await AppHarness.StartAsync();
        Preferences.Set("LogonId", "jungdh");

        // A 409 gives DeviceCapacityExceededException with the server message or a fallback. Other
        // failures give a plain Exception whose message is chosen in this order: message;
        // otherwise title followed by one "key: text" line per validation error; otherwise detail,
        // then title. A body that is not JSON gives the fallback.
        foreach (var (status, body, capacity, message) in new[]
        {
            (409, """{"success":false,"message":"full"}""", true, "full"),
            (409, "", true, "허용된 최대 장치 수를 초과했습니다."),
            (500, """{"message":"M","title":"T","detail":"D"}""", false, "M"),
            (400, """{"title":"Invalid","detail":"D","errors":{"Name":["required","too long"]}}""", false, "Invalid\nName: required\nName: too long"),
            (400, """{"errors":{"Name":["required"]}}""", false, "Name: required"),
            (400, """{"title":"T","detail":"D"}""", false, "D"),
            (400, """{"title":"T"}""", false, "T"),
            (500, "not json", false, "장치 등록 실패"),
        })
        {
            var (error, _) = await CheckAsync((ModelCheck, 200, NeedInfo), (Register, status, body));
            // IsType requires the exact type, so non-409 failures must be a plain Exception, not a
            // subclass.
            Assert.IsType(capacity ? typeof(DeviceCapacityExceededException) : typeof(Exception), error);
            Assert.Equal(message, error!.Message);
            // A failed registration saves no DeviceId.
            Assert.False(Preferences.ContainsKey("DeviceId"));
        }
    }

    [Fact]
    public async Task Update_check_offers_a_newer_version_or_a_newer_build_of_the_same_version_only()
    {
        await using var app = await AppHarness.StartAsync();
        await app.LoginToHomeAsync();
        await app.Run("tab 설정");

        // With the app at 1.0.0 build 1, only 1.0.0 build 2 offers an update. 0.9.0 build 5 does
        // not, so the version is compared before the build.
        foreach (var (version, build, status) in new[] { ("1.0.0", 2, "업데이트 가능"), ("1.0.0", 1, "최신 상태"), ("0.9.0", 5, "최신 상태") })
        {
            // Read is used here to change state under the lock; the 0 only satisfies its result
            // type.
            app.Read(s =>
            {
                s.Versions.Clear();
                s.Versions.Add(new AppVersion { Platform = "android", Version = version, Build = build, Active = true });
                return 0;
            });
            var screen = await app.Run("tap 최신 버전 확인");
            Assert.Contains($"Label {version} (Build {build})\nLabel 상태:\nLabel {status}\n", screen);
        }
    }

    [Fact]
    public async Task Device_rows_fall_back_for_blank_names_and_missing_parts_in_the_manager_and_in_settings()
    {
        await using var app = await AppHarness.StartAsync(s =>
        {
            s.Devices.Add(new AccountDevice { DeviceId = "a", LogonId = "jungdh", DeviceName = " ", Manufacturer = null, Model = "SM-A536N",
                Platform = null, OsVersion = "13", AppVersion = "1.0.0", CreatedAt = new DateTime(2025, 5, 1) });
            s.Devices.Add(new AccountDevice { DeviceId = "b", LogonId = "jungdh", DeviceName = null, Manufacturer = "Apple", Model = null,
                Platform = "ios", OsVersion = "17", AppVersion = "1.0.0", AppBuild = 3, CreatedAt = new DateTime(2025, 5, 2) });
        });
        await app.LoginAsync("jungdh", "jungdh1234!");
        var screen = await app.WaitFor("=== DeviceManagerModalPage");
        Assert.Contains(Row("정다현의 Galaxy S21", "samsung / SM-G991N / android / 14"), screen);
        Assert.Contains(Row("SM-A536N", "SM-A536N / 13"), screen);
        Assert.Contains(Row("(이름 없음)", "Apple / ios / 17"), screen);

        // Raising the quota lets this phone register next to the listed devices without deleting
        // one.
        app.Read(s => s.FindAccount("jungdh")!.MaxDevices = 4);
        await app.Run("tap 현재기기 등록");
        await app.WaitFor("Tabs: [홈]", 60);
        screen = await app.Run("tab 설정");
        // Settings rows use the name, or "(이름 없음)" when it is blank, even where the manager showed
        // the model. The platform or "unknown" follows after " · ", and the subtitle ends with "
        // (bN)" only when a build is set.
        Assert.Contains(Row("Galaxy S23 Ultra · android", "SM-S918N / OS 14 · App 1.0.0 (b1)"), screen);
        Assert.Contains(Row("(이름 없음) · unknown", "SM-A536N / OS 13 · App 1.0.0"), screen);
        Assert.Contains(Row("(이름 없음) · ios", "unknown / OS 17 · App 1.0.0 (b3)"), screen);
    }

    /// <summary>
    /// The screen dump indents the subtitle label five spaces under its title.
    /// </summary>
    private static string Row(string title, string subtitle) => $"Label {title}\n     Label {subtitle}\n";
}
