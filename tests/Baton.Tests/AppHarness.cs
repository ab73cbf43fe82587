using System.Net.Http.Json;
using BatonDevice;
using BatonServer;
using Microsoft.AspNetCore.Builder;
using Xunit;

namespace Baton.Tests;

/// <summary>
/// The app as MauiProgram joins it, on the phone stand-in with a fresh data folder, against the
/// server stand-in started in this process on a free loopback port.
/// </summary>
public sealed class AppHarness : IAsyncDisposable
{
    /// <summary>The seed's DM of kimcs and leeyh, and its group room "기획감사실 업무방".</summary>
    public static readonly Guid SeedDm = Guid.Parse("7b1e2c3d-4f50-4a61-8b72-93a4b5c6d7e8");
    public static readonly Guid SeedGroup = Guid.Parse("1c2d3e4f-5a6b-4c7d-8e9f-a0b1c2d3e4f5");

    public WebApplication Server { get; private set; } = null!;
    public ServerState State { get; private set; } = null!;
    public HttpClient Api { get; private set; } = null!;
    public Phone Phone { get; private set; } = null!;
    public string DataDir { get; } = Directory.CreateTempSubdirectory("baton-phone-").FullName;
    /// <summary>Each request the server answered, as "path status".</summary>
    public List<string> Requests { get; } = new();

    public static async Task<AppHarness> StartAsync(Action<ServerState>? seed = null)
    {
        var h = new AppHarness();
        h.Server = BatonServerApp.Create([], "http://127.0.0.1:0");
        h.State = h.Server.State;
        seed?.Invoke(h.State);
        h.Server.Use(async (ctx, next) => { await next(); lock (h.Requests) h.Requests.Add($"{ctx.Request.Path} {ctx.Response.StatusCode}"); });
        await h.Server.StartAsync();
        var url = h.Server.Urls.First() + "/";
        h.Api = new HttpClient { BaseAddress = new Uri(url) };
        Environment.SetEnvironmentVariable("BATON_API_URL", url);
        await h.StartPhoneAsync();
        return h;
    }

    /// <summary>Starts the phone again on the same data folder, as a second start of the app.</summary>
    public async Task RestartPhoneAsync()
    {
        await Phone.DisposeAsync();
        await StartPhoneAsync();
    }

    private async Task StartPhoneAsync() => Phone = await Phone.StartAsync(DataDir, _ => { });

    public Task<string> Run(string command) => Phone.RunAsync(command);

    public Task<string> WaitFor(string text, int seconds = 30) => Phone.WaitForAsync(text, TimeSpan.FromSeconds(seconds));

    /// <summary>Types the login and taps 로그인 with consent given.</summary>
    public async Task<string> LoginAsync(string id, string password)
    {
        await Run($"type idEntry {id}");
        await Run($"type passwordEntry {password}");
        await Run("check agreementCheckBox");
        return await Run("tap 로그인");
    }

    /// <summary>Logs in and waits for the main Shell's home tab.</summary>
    public async Task<string> LoginToHomeAsync(string id = "kimcs", string password = "kimcs1234!")
    {
        await LoginAsync(id, password);
        return await WaitFor("Tabs: [홈]", 60);
    }

    /// <summary>Answers the open alert with the given button after checking its message.</summary>
    public async Task AnswerAsync(string messagePart, string button = "ok")
    {
        await WaitUntil(() => Phone.Alert != null);
        Assert.Contains(messagePart, Phone.Alert!.Title + " " + Phone.Alert.Message);
        await Run(button);
    }

    public T Read<T>(Func<ServerState, T> read)
    {
        lock (State.Sync) return read(State);
    }

    public static async Task WaitUntil(Func<bool> condition, int seconds = 30)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > until) throw new TimeoutException("condition not met");
            await Task.Delay(50);
        }
    }

    /// <summary>Another account sends a message through the relay, as its own phone would.</summary>
    public async Task SendAsAsync(string sender, Guid roomId, string content)
    {
        var res = await Api.PostAsJsonAsync("ChatRelay/send", new { roomId, senderId = sender, messageType = "text", content, clientTempId = Guid.NewGuid().ToString("N") });
        res.EnsureSuccessStatusCode();
    }

    public async ValueTask DisposeAsync()
    {
        Assert.Empty(Phone.Crashes);
        await Phone.DisposeAsync();
        await Server.StopAsync();
        await Server.DisposeAsync();
        Api.Dispose();
        try { Directory.Delete(DataDir, true); } catch (IOException) { }
    }
}
