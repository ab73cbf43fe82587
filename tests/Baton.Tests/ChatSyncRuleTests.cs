/*
 * Tests the chat backfill and its coordinator against in-process HTTP handlers that record each
 * request's path and query in _requests. The room tests use a handler that builds delta pages from
 * a function of the request's after and take values. The account tests pass requests through to
 * the harness's own server. Each test gets its own temp SQLite file. Tests then check the stored
 * messages, the room's sync cursor and the number of requests made.
 */
using System.Net;
using System.Text.Json;
using Baton.Chat.Service;
using Baton.SQLite;
using Xunit;

namespace Baton.Tests;

/// <summary>
/// The backfill's paging and the coordinator's guard, against a relay that answers from a list of
/// messages (what a real relay's delta gives), so each page and each request can be counted.
/// </summary>
public sealed class ChatSyncRuleTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets a fresh temp folder, room id,
    /// store and request log.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("baton-sync-").FullName;
    private readonly SQLiteDbContext _db;
    private readonly Guid _room = Guid.NewGuid();
    /// <summary>
    /// Holds the path and query of every request, in order. Tests count the entries and inspect the
    /// last one.
    /// </summary>
    private readonly List<string> _requests = new();

    public ChatSyncRuleTests()
    {
        _db = new SQLiteDbContext(Path.Combine(_dir, "store.db3"));
    }

    public void Dispose()
    {
        // An IOException while deleting the temp folder is ignored rather than failing the test.
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }

    /// <summary>A relay whose delta answers pages of the given sequences; null answers 500.</summary>
    private HttpClient Relay(Func<long, int, IEnumerable<long>?> page) =>
        new(new DeltaHandler(this, page)) { BaseAddress = new Uri("http://relay.test/") };

    /// <summary>
    /// Answers each request without a network. It parses after and take from the query and asks the
    /// page function for sequences: a null result becomes a 500. Otherwise it serialises one
    /// message per sequence, with maxServerSeq set to the highest one, or 0 for an empty page.
    /// </summary>
    private sealed class DeltaHandler(ChatSyncRuleTests t, Func<long, int, IEnumerable<long>?> page) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            t._requests.Add(request.RequestUri!.PathAndQuery);
            var q = System.Web.HttpUtility.ParseQueryString(request.RequestUri.Query);
            var seqs = page(long.Parse(q["after"]!), int.Parse(q["take"]!));
            if (seqs == null) return Task.FromResult(new HttpResponseMessage(HttpStatusCode.InternalServerError));
            // The message id equals the sequence and the creation time moves one minute per
            // sequence, so the rows are distinct and ordered.
            var messages = seqs.Select(s => new { roomId = t._room, messageId = (ulong)s, serverSeq = s, senderId = "peer", content = $"m{s}", createdAt = new DateTime(2026, 3, 5).AddMinutes(s) });
            var json = JsonSerializer.Serialize(new { messages, maxServerSeq = seqs.DefaultIfEmpty().Max() });
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(json) });
        }
    }

    /// <summary>
    /// Yields after+1 up to after+take, capped at last. For example, after 4, take 2 and last 5
    /// gives just 5.
    /// </summary>
    private static IEnumerable<long> Range(long after, int take, long last) =>
        Enumerable.Range(1, take).Select(i => after + i).Where(s => s <= last);

    [Fact]
    public async Task Backfill_pages_until_the_server_sequence_and_moves_the_cursor_with_each_stored_page()
    {
        var fill = new BackFill(Relay((after, take) => Range(after, take, 5)), _db, "me");

        // With take 2 and a server sequence of 5, the pages are 1-2, 3-4 and 5, so three requests
        // are made.
        await fill.BackfillRoomIfNeededAsync(_room, 5, take: 2);

        Assert.Equal(3, _requests.Count);
        Assert.Equal(5, (await _db.GetOrCreateCursorAsync(_room)).LastSyncServerSeq);
        Assert.Equal(new long[] { 1, 2, 3, 4, 5 }, (await _db.GetRecentMessagesAsync(_room)).Select(m => m.ServerSeq));

        // Up to date: no request at all.
        await fill.BackfillRoomIfNeededAsync(_room, 5, take: 2);
        Assert.Equal(3, _requests.Count);
    }

    [Fact]
    public async Task Backfill_stops_on_an_empty_page_and_on_a_page_that_does_not_advance()
    {
        // An empty page ends the backfill after a single request and leaves the cursor at 0.
        await new BackFill(Relay((_, _) => Array.Empty<long>()), _db, "me").BackfillRoomIfNeededAsync(_room, 9);
        Assert.Single(_requests);
        Assert.Equal(0, (await _db.GetOrCreateCursorAsync(_room)).LastSyncServerSeq);

        await _db.UpdateSyncCursorAsync(_room, 3);
        // With the cursor at 3, a page of 2 and 3 reaches nothing past 3. The backfill stops after
        // this one request and the cursor stays at 3.
        await new BackFill(Relay((_, _) => new long[] { 2, 3 }), _db, "me").BackfillRoomIfNeededAsync(_room, 9);
        Assert.Equal(2, _requests.Count);
        Assert.Equal(3, (await _db.GetOrCreateCursorAsync(_room)).LastSyncServerSeq);
    }

    [Fact]
    public async Task A_failed_page_leaves_the_cursor_at_the_last_stored_page()
    {
        // Pages succeed while after is below 2. With take 2, the first page stores 1-2 and the
        // request for after=2 gets a 500.
        var fill = new BackFill(Relay((after, take) => after < 2 ? Range(after, take, 6) : null), _db, "me");

        await Assert.ThrowsAsync<HttpRequestException>(() => fill.BackfillRoomIfNeededAsync(_room, 6, take: 2));

        // The cursor still reflects the first page, stored before the failure, so a later run
        // resumes at after=2.
        Assert.Equal(2, (await _db.GetOrCreateCursorAsync(_room)).LastSyncServerSeq);
        Assert.EndsWith("after=2&take=2", _requests[^1]);
    }

    [Fact]
    public async Task Coordinator_refuses_work_before_a_user_is_set()
    {
        var coordinator = new ChatBackfillCoordinator(Relay((after, take) => Range(after, take, 1)), _db);

        // Both entry points throw InvalidOperationException until InitializeForUserAsync has named
        // the user.
        await Assert.ThrowsAsync<InvalidOperationException>(() => coordinator.EnsureRoomBackfillAsync(_room, 1));
        await Assert.ThrowsAsync<InvalidOperationException>(() => coordinator.EnsureAccountsCompactAsync());

        await coordinator.InitializeForUserAsync("me");
        // Once initialised, a gap backfill up to sequence 1 stores that message and moves the
        // cursor to 1.
        await coordinator.EnsureGapBackfillAsync(_room, 1);
        Assert.Equal(1, (await _db.GetOrCreateCursorAsync(_room)).LastSyncServerSeq);
    }

    /// <summary>The server stand-in's own answers, with each request recorded.</summary>
    private HttpClient Recorded(AppHarness app) =>
        new(new RecordingHandler(_requests)) { BaseAddress = app.Api.BaseAddress };

    private sealed class RecordingHandler(List<string> requests) : DelegatingHandler(new HttpClientHandler())
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            requests.Add(request.RequestUri!.PathAndQuery);
            return base.SendAsync(request, ct);
        }
    }

    [Fact]
    public async Task Accounts_sync_pages_by_a_watermark_kept_in_preferences()
    {
        // jungdh shares choims's update time, and the first page ends at choims.
        await using var app = await AppHarness.StartAsync(s => s.FindAccount("jungdh")!.UpdateAt = s.FindAccount("choims")!.UpdateAt);
        var fill = new BackFill(Recorded(app), _db, "kimcs");

        await fill.BackfillAccountsCompactIncrementalAsync(take: 4);
        Assert.Equal(2, _requests.Count);
        // The first sync sends no updatedAfter parameter, so it starts from the beginning.
        Assert.DoesNotContain("updatedAfter", _requests[0]);
        Assert.Equal("이영희", (await _db.FindUserProfileAsync("leeyh"))!.DisplayName);
        Assert.Equal("JUNGDH", (await _db.FindUserProfileAsync("jungdh"))!.UsrId);
        var mark = Preferences.Get("AccountsCompactUpdatedAfter", DateTime.MinValue);
        // The watermark kept in Preferences is the newest update time seen plus one tick. The next
        // run therefore asks only for later changes.
        Assert.Equal(new DateTime(2025, 5, 1, 5, 0, 0).AddTicks(1), mark);

        // Nothing newer: one request from the watermark; then only the renamed account comes.
        await fill.BackfillAccountsCompactIncrementalAsync(take: 4);
        // The second run sends the watermark. With nothing newer, its single request is the only
        // one made.
        Assert.Contains("updatedAfter=", _requests[2]);
        // The server state is edited under its lock: one account gets a new name and an update
        // time past the watermark.
        lock (app.State.Sync)
        {
            var park = app.State.FindAccount("parkjh")!;
            park.Name = "박지훈(인사)";
            park.UpdateAt = DateTime.UtcNow;
        }
        await fill.BackfillAccountsCompactIncrementalAsync(take: 4);
        // That change costs exactly one more request, and the renamed profile is stored locally.
        Assert.Equal(4, _requests.Count);
        Assert.Equal("박지훈(인사)", (await _db.FindUserProfileAsync("parkjh"))!.DisplayName);
    }

    [Fact]
    public async Task Coordinator_syncs_accounts_at_most_every_30_minutes_unless_forced()
    {
        await using var app = await AppHarness.StartAsync();
        var coordinator = new ChatBackfillCoordinator(Recorded(app), _db);
        await coordinator.InitializeForUserAsync("kimcs");

        // The first call syncs. A second call within the 30-minute interval makes no request, and
        // force: true bypasses the interval.
        await coordinator.EnsureAccountsCompactAsync();
        Assert.Single(_requests);
        await coordinator.EnsureAccountsCompactAsync();
        Assert.Single(_requests);
        await coordinator.EnsureAccountsCompactAsync(force: true);
        Assert.Equal(2, _requests.Count);
    }
}
