/*
 * End-to-end chat checks through the harness. They cover the room list with previews and unread
 * counts, and a room's paging, sends and read marking. They also cover filling a gap after a
 * reconnect, failure alerts with the server down, room members and meta kept across a restart, and
 * the talk view model used directly. Messages from other users are injected with SendAsAsync, and
 * server state is read with app.Read. The phone's SQLite store is reached through the app's
 * service provider.
 */
using Baton.Realtime;
using Baton.SQLite;
using Baton.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Baton.Tests;

public sealed class ChatTests
{
    private static readonly Guid Group = AppHarness.SeedGroup;
    private static readonly Guid Dm = AppHarness.SeedDm;

    /// <summary>
    /// Adds 40 numbered group messages from a peer. With the group's 5 seeded messages this makes
    /// 45, which is why the user's next send gets sequence 46.
    /// </summary>
    private static async Task<AppHarness> StartWithOlderGroupMessagesAsync()
    {
        var app = await AppHarness.StartAsync();
        for (var i = 1; i <= 40; i++)
            await app.SendAsAsync("leeyh", Group, $"공지 {i:00}");
        return app;
    }

    /// <summary>
    /// Cuts the dump from the rooms list onward, so the patterns ignore the rest of the screen.
    /// </summary>
    private static string Rooms(string screen) => screen[screen.IndexOf("CollectionView RoomsView")..];

    [Fact]
    public async Task Chat_list_shows_rooms_with_previews_and_unread_counts_and_follows_new_messages()
    {
        await using var app = await AppHarness.StartAsync();
        await app.LoginToHomeAsync();

        await app.Run("tab 채팅");
        var rooms = Rooms(await app.WaitFor("기획감사실 업무방"));
        // The pattern ties the first row's name, last message and unread count of 1 together
        // before row #2 begins.
        Assert.Matches(@"#1 .*\n\s+Label 이영희\n.*\n\s+Label 자료 메일로 보내드렸습니다. 확인 부탁드립니다.\n\s+Label 1\n\s+#2", rooms);
        Assert.Contains("Label 모두 수고 많으셨습니다.", rooms);

        // The pause before the new message lets it sort after the existing previews. The group
        // room then moves to row #1 with this preview.
        await app.Run("wait 1");
        await app.SendAsAsync("parkjh", Group, "오후 회의는 3시입니다.");
        rooms = Rooms(await app.WaitFor("Label 오후 회의는 3시입니다."));
        Assert.Matches(@"#1 .*\n\s+Label 기획감사실 업무방\n.*\n\s+Label 오후 회의는 3시입니다.\n\s+Label 1\n\s+#2 .*\n\s+Label 이영희", rooms);

        var chat = await app.Run("select 1");
        Assert.Contains("=== ChattingPage \"기획감사실 업무방\"", chat);
    }

    [Fact]
    public async Task Chat_room_shows_days_and_senders_sends_marks_read_receives_live_and_pages_back()
    {
        await using var app = await StartWithOlderGroupMessagesAsync();
        await app.LoginToHomeAsync();
        await app.Run("tab 채팅");
        // Waiting for an unread count of 40 makes sure the injected messages reached the list
        // before the room is opened.
        await app.WaitFor("Label 40");

        var chat = await app.Run("select 1");
        // Opening the room loads only the newest 30 of its 45 messages, under a header for today's
        // date followed by the weekday.
        Assert.Contains("MessagesView: 30 items", chat);
        Assert.Contains($"Label {DateTime.UtcNow:yyyy.MM.dd}(", chat);
        Assert.Matches(@"Label leeyh\n\s+Label 공지 40\n", chat);

        await app.Run("type MessageEntry 회의 시작합니다");
        await app.Run("tap 보내기");
        chat = await app.WaitFor("Label 회의 시작합니다");
        // The user's own messages show no sender label.
        Assert.DoesNotContain("Label kimcs", chat);
        var sent = app.Read(s => s.Messages.Single(m => m.Content == "회의 시작합니다"));
        // The server gave the send sequence 46. The local copy was updated to that sequence and
        // moved to Synced.
        Assert.Equal(("kimcs", 46L), (sent.SenderId, sent.ServerSeq));
        var local = app.Phone.MauiApp.Services.GetRequiredService<SQLiteDbContext>();
        var stored = (await local.GetRecentMessagesAsync(Group, 1)).Single();
        Assert.Equal((46L, LocalMessageState.Synced), (stored.ServerSeq, stored.LocalState));

        await app.SendAsAsync("leeyh", Group, "네 참석하겠습니다");
        await app.WaitFor("Label 네 참석하겠습니다");
        // A live message received while the room is open moves the user's read position on the
        // server to 47, the newest sequence.
        await AppHarness.WaitUntil(() => app.Read(s => s.Rooms.Single(r => r.RoomId == Group).Members.Single(m => m.UserId == "kimcs").LastReadServerSeq) == 47);

        chat = await app.Run("scroll top");
        // Scrolling to the top pages back until all 47 messages are loaded, reaching the seeded
        // messages' earlier day.
        Assert.Contains("MessagesView: 47 items", chat);
        Assert.Contains("Label 2025.06.09(월)", chat);

        var rooms = Rooms(await app.Run("back"));
        Assert.Matches(@"#1 .*\n\s+Label 기획감사실 업무방\n.*\n\s+Label 네 참석하겠습니다\n\s+#2", rooms);
    }

    [Fact]
    public async Task Chat_room_fills_in_messages_missed_while_the_connection_was_down()
    {
        await using var app = await AppHarness.StartAsync();
        await app.LoginToHomeAsync();
        await app.Run("tab 채팅");
        await app.WaitFor("기획감사실 업무방");
        await app.Run("select 1");
        // The DM opens with its 4 seeded messages.
        await app.WaitFor("MessagesView: 4 items");

        var rt = app.Phone.MauiApp.Services.GetRequiredService<BatonChat>();
        // Two messages are sent while the realtime link is down. To show all 7 in order after the
        // live one, the app has to fetch sequences 5 and 6 itself.
        await rt.DisconnectAsync();
        await app.SendAsAsync("leeyh", Dm, "놓친 메시지 1");
        await app.SendAsAsync("leeyh", Dm, "놓친 메시지 2");
        await rt.ConnectAsync(new Uri(app.Api.BaseAddress!, "chatHub").ToString());
        await rt.JoinRoomAsync(Dm);
        await app.SendAsAsync("leeyh", Dm, "다시 연결됨");

        var chat = await app.WaitFor("MessagesView: 7 items");
        Assert.Matches(@"놓친 메시지 1\n(.|\n)*놓친 메시지 2\n(.|\n)*다시 연결됨\n", chat);
        var local = app.Phone.MauiApp.Services.GetRequiredService<SQLiteDbContext>();
        Assert.Equal(new long[] { 1, 2, 3, 4, 5, 6, 7 }, (await local.GetRecentMessagesAsync(Dm)).Select(m => m.ServerSeq));
        // The sync cursor ends at 7, the newest stored sequence.
        Assert.Equal(7, (await local.GetOrCreateCursorAsync(Dm)).LastSyncServerSeq);
    }

    [Fact]
    public async Task Without_the_server_the_list_and_room_tell_their_failures_and_the_room_shows_its_stored_messages()
    {
        await using var app = await AppHarness.StartAsync();
        await app.LoginToHomeAsync();
        await app.Run("tab 채팅");
        await app.WaitFor("기획감사실 업무방");
        await app.Phone.MauiApp.Services.GetRequiredService<BatonChat>().DisconnectAsync();
        // With the realtime link closed and the server stopped, a list refresh and a send each end
        // in a failure alert. Opening a room still shows its 4 stored messages.
        await app.Server.StopAsync();

        await app.Run("refresh");
        await app.AnswerAsync("채팅방 목록 로딩 실패");
        Assert.Contains("MessagesView: 4 items", await app.Run("select 1"));
        await app.Run("type MessageEntry 연결 없음");
        await app.Run("tap 보내기");
        await app.AnswerAsync("메시지 전송 실패");
    }

    [Fact]
    public async Task Start_up_stores_room_members_and_meta_and_a_second_start_finds_them_unchanged()
    {
        await using var app = await AppHarness.StartAsync();
        await app.LoginToHomeAsync();

        // Opens the app's database file directly to read the member table. The connection is
        // closed before the restart.
        var store = new global::SQLite.SQLiteAsyncConnection(Path.Combine(FileSystem.AppDataDirectory, "baton.db3"));
        var members = (await store.Table<RoomMemberLocal>().ToListAsync()).ToLookup(m => m.RoomId, m => m.UserId);
        foreach (var room in app.Read(s => s.Rooms.ToList()))
            Assert.Equal(room.Members.Select(m => m.UserId).Order(), members[room.RoomId].Order());
        var local = app.Phone.MauiApp.Services.GetRequiredService<SQLiteDbContext>();
        Assert.Equal("이영희", await local.ResolveDmPeerDisplayNameAsync(Dm, "kimcs"));
        await store.CloseAsync();

        var before = app.Requests.Count;
        await app.RestartPhoneAsync();
        await app.WaitFor("Tabs: [홈]", 60);
        List<string> synced;
        // After the restart, each of the 4 meta and members requests must end with 304 Not
        // Modified. This shows the stored copies were sent back as current.
        lock (app.Requests) synced = app.Requests.Skip(before).Where(r => r.Contains("/meta ") || r.Contains("/members ")).ToList();
        Assert.Equal(4, synced.Count);
        Assert.All(synced, r => Assert.EndsWith(" 304", r));
    }

    [Fact]
    public async Task Talk_view_model_fills_day_groups_from_store_and_delta_follows_live_sends_and_pages_back()
    {
        await using var app = await StartWithOlderGroupMessagesAsync();
        await app.LoginToHomeAsync();
        await app.SendAsAsync("leeyh", Group, "델타 1");
        await app.SendAsAsync("leeyh", Group, "델타 2");
        var talk = app.Phone.MauiApp.Services.GetRequiredService<TalkViewModel>();
        // Reads the flattened day groups on the UI thread and blocks on the result.
        List<string?> Contents() => app.Phone.InvokeAsync(() => talk.Groups.SelectMany(g => g).Select(m => m.Content).ToList()).Result;

        await talk.EnterAsync(Group);
        await AppHarness.WaitUntil(() => Contents().Count == 32);
        // Entering shows the 30 messages before the two new ones, numbered 11 to 40, plus the 2
        // fetched by delta, for 32.
        Assert.Equal(new[] { "공지 11", "델타 2" }, new[] { Contents()[0], Contents()[^1] });

        await app.SendAsAsync("parkjh", Group, "실시간");
        await AppHarness.WaitUntil(() => Contents().LastOrDefault() == "실시간");
        // Everything loaded so far is from today, so there is a single day group.
        Assert.Single(await app.Phone.InvokeAsync(() => talk.Groups.ToList()));

        await talk.SendAsync("보냅니다");
        Assert.Equal("kimcs", app.Read(s => s.Messages.Single(m => m.Content == "보냅니다").SenderId));

        // Paging back brings the remaining 15: numbers 01 to 10 and the 5 seeded messages. With
        // the live message and the user's send, the total reaches 49.
        Assert.Equal(15, await talk.LoadOlderAsync());
        await AppHarness.WaitUntil(() => Contents().Count >= 49);
        var days = await app.Phone.InvokeAsync(() => talk.Groups.Select(g => g.Date.ToString("yyyy-MM-dd")).ToList());
        // The seeded messages span two earlier days, giving three day groups in date order.
        Assert.Equal(new[] { "2025-06-09", "2025-06-10", DateTime.UtcNow.ToString("yyyy-MM-dd") }, days);
        Assert.False(talk.HasMoreOlder);
        talk.Leave();

        // Entering again pages back again.
        await talk.EnterAsync(Group);
        // Re-entering loads the newest 30 of the 49 again, so paging back returns the other 19.
        Assert.Equal(19, await talk.LoadOlderAsync());
        talk.Leave();
    }

    /// <summary>Sends a message as leeyh after the delta's answer is in and before the app reads it.</summary>
    private sealed class SendDuringDelta(Func<Task> send) : DelegatingHandler(new HttpClientHandler())
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            var response = await base.SendAsync(request, ct);
            // The response is held back until the realtime link has delivered the message. The
            // live copy therefore arrives while the view model has fetched but not yet applied its
            // delta.
            if (request.RequestUri!.AbsolutePath.EndsWith("/delta")) await send();
            return response;
        }
    }

    [Fact]
    public async Task Talk_view_model_shows_a_message_sent_during_its_delta_and_reports_a_failed_enter_and_send()
    {
        await using var app = await AppHarness.StartAsync();
        await app.LoginToHomeAsync();
        var services = app.Phone.MauiApp.Services;
        var rt = services.GetRequiredService<BatonChat>();
        var delivered = new TaskCompletionSource();
        // Completes once the realtime link has delivered the message sent during the delta.
        rt.MessageReceived += m => { if (m.Content == "델타 중") delivered.TrySetResult(); };
        var api = new HttpClient(new SendDuringDelta(async () => { await app.SendAsAsync("leeyh", Dm, "델타 중"); await delivered.Task; })) { BaseAddress = app.Api.BaseAddress };
        // Built by hand around the delaying HttpClient, with the other dependencies taken from the
        // app.
        var talk = new TalkViewModel(services.GetRequiredService<SQLiteDbContext>(), rt, api, services.GetRequiredService<RoomsViewModel>());

        await talk.EnterAsync(Dm);
        await AppHarness.WaitUntil(() => app.Phone.InvokeAsync(() => talk.Groups.SelectMany(g => g).Any(m => m.Content == "델타 중")).Result);

        await rt.DisconnectAsync();
        await app.Server.StopAsync();
        // With the server down, both a send and entering another room throw HttpRequestException
        // to the caller.
        await Assert.ThrowsAsync<HttpRequestException>(() => talk.SendAsync("안 보내짐"));
        await Assert.ThrowsAsync<HttpRequestException>(() => talk.EnterAsync(Group));
        talk.Leave();
    }
}
