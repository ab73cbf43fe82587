/*
 * Unit tests of the local chat store on a temp SQLite file, with the current user fixed as me.
 * They cover merging incoming copies with existing rows, forward-only cursors and the outbox from
 * enqueue through ack or failure. They also cover the per-day first-sequence index and members
 * turning inactive. The assembly attribute below turns off parallel runs for the whole test
 * assembly. Other tests share Preferences and the app data folder.
 */
using Baton.SQLite;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Baton.Tests;

/// <summary>The local chat store's rules, on a SQLite file in a temp folder.</summary>
public sealed class SQLiteStoreTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("baton-store-").FullName;
    private readonly SQLiteDbContext _db;
    private readonly Guid _room = Guid.NewGuid();

    public SQLiteStoreTests()
    {
        // The provider makes me the sender of queued previews, as the ack test checks.
        _db = new SQLiteDbContext(Path.Combine(_dir, "store.db3")) { CurrentUserIdProvider = () => "me" };
    }

    public void Dispose()
    {
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }

    /// <summary>
    /// Builds a received message with a fixed sender and time. Only the id, sequence, temp id and
    /// content vary between cases.
    /// </summary>
    private static ReceiveMessageDto Incoming(Guid room, string? id, long seq, string? temp = null, string content = "x") =>
        new() { RoomId = room, MessageId = id, ServerSeq = seq, ClientTempId = temp, SenderId = "peer", Content = content, CreatedAt = new DateTime(2026, 3, 5, 9, 0, 0) };

    [Fact]
    public async Task Incoming_copy_merges_by_message_id_then_room_and_sequence_then_temp_id()
    {
        // Queues a local preview with temp id t1 for the echo below to find.
        await _db.EnqueueOutboxAsync(_room, "t1", "hello");

        // The echo of my own send finds the preview by its temp id.
        await _db.UpsertFromReceiveAsync(Incoming(_room, "10", 5, "t1", "hello"));
        // The same message again, by id; then a copy without id, by room and sequence.
        await _db.UpsertFromReceiveAsync(Incoming(_room, "10", 5, null, "hello"));
        // With no message id, the row is found by room and sequence 5 and its content is replaced.
        await _db.UpsertFromReceiveAsync(Incoming(_room, null, 5, null, "edited"));

        var rows = await _db.GetRecentMessagesAsync(_room);
        // The preview and all three copies collapse into one row, now Synced and carrying the
        // server id.
        var row = Assert.Single(rows);
        Assert.Equal("10", row.MessageIdStr);
        Assert.Equal(5, row.ServerSeq);
        Assert.Equal("edited", row.Content);
        Assert.Equal(LocalMessageState.Synced, row.LocalState);

        await _db.UpsertFromReceiveAsync(Incoming(_room, "11", 6));
        // A new id and sequence adds a second row, and rows come back in sequence order.
        Assert.Equal(new long[] { 5, 6 }, (await _db.GetRecentMessagesAsync(_room)).Select(m => m.ServerSeq));
    }

    [Fact]
    public async Task Cursors_only_move_forward()
    {
        // For both the sync and the read cursor, a lower value after a higher one is ignored.
        await _db.UpdateSyncCursorAsync(_room, 7);
        await _db.UpdateSyncCursorAsync(_room, 3);
        await _db.UpdateReadCursorAsync(_room, 6);
        await _db.UpdateReadCursorAsync(_room, 2);

        var cursor = await _db.GetOrCreateCursorAsync(_room);
        Assert.Equal(7, cursor.LastSyncServerSeq);
        Assert.Equal(6, cursor.LastReadServerSeq);
    }

    [Fact]
    public async Task Ack_corrects_the_sending_preview_and_leaves_the_outbox()
    {
        await _db.EnqueueOutboxAsync(_room, "t2", "hi");
        var preview = Assert.Single(await _db.GetRecentMessagesAsync(_room));
        Assert.Equal(LocalMessageState.Sending, preview.LocalState);
        Assert.Equal("me", preview.SenderId);
        // A queued send is pending until it is acked.
        Assert.Single(await _db.DequeuePendingAsync());

        var at = new DateTime(2026, 3, 5, 10, 0, 0);
        // The ack finds the preview by temp id, gives it the server id, sequence and time, and
        // removes the outbox entry.
        await _db.ApplyAckAsync("t2", "20", 7, at);

        Assert.Empty(await _db.DequeuePendingAsync());
        var row = Assert.Single(await _db.GetRecentMessagesAsync(_room));
        Assert.Equal(("20", 7L, at, LocalMessageState.Synced), (row.MessageIdStr, row.ServerSeq, row.CreatedAt, row.LocalState));
    }

    [Fact]
    public async Task A_second_message_queued_before_the_first_ack_gets_its_own_preview()
    {
        await _db.EnqueueOutboxAsync(_room, "t4", "one");
        await _db.EnqueueOutboxAsync(_room, "t5", "two");

        Assert.Equal(2, (await _db.DequeuePendingAsync()).Count);
        Assert.Equal(new[] { "one", "two" }, (await _db.GetRecentMessagesAsync(_room)).Select(m => m.Content).Order());
    }

    [Fact]
    public async Task Failed_send_stays_in_the_outbox_and_marks_the_preview_failed()
    {
        await _db.EnqueueOutboxAsync(_room, "t3", "hi");
        await _db.MarkOutboxFailedAsync("t3");

        // One failure leaves the entry pending with an attempt count of 2.
        Assert.Equal(2, Assert.Single(await _db.DequeuePendingAsync()).Attempt);
        Assert.Equal(LocalMessageState.Failed, Assert.Single(await _db.GetRecentMessagesAsync(_room)).LocalState);
    }

    [Fact]
    public async Task Day_index_keeps_the_first_sequence_per_room_and_day()
    {
        var other = Guid.NewGuid();
        var day1 = new DateTime(2026, 3, 5, 9, 0, 0);
        // Three messages over two days go into this room, and one goes into another room.
        await _db.UpsertDeltaBatchAsync(new[]
        {
            new Baton.Chat.DTO.DeltaMessageDto { RoomId = _room, MessageId = "1", ServerSeq = 1, CreatedAt = day1 },
            new Baton.Chat.DTO.DeltaMessageDto { RoomId = _room, MessageId = "2", ServerSeq = 2, CreatedAt = day1.AddHours(3) },
            new Baton.Chat.DTO.DeltaMessageDto { RoomId = _room, MessageId = "3", ServerSeq = 3, CreatedAt = day1.AddDays(1) },
        });
        await _db.UpsertDeltaBatchAsync(new[] { new Baton.Chat.DTO.DeltaMessageDto { RoomId = other, MessageId = "9", ServerSeq = 10, CreatedAt = day1 } });

        await _db.BuildChatDayIndexAsync();
        // Building the index a second time leaves the same result.
        await _db.BuildChatDayIndexAsync();

        // Each day keeps its lowest sequence: 1 for the first day (not 2), then 3 for the next.
        // The other room has its own entry.
        Assert.Equal(new HashSet<long> { 1, 3 }, await _db.GetRoomDayFirstSeqSetAsync(_room));
        Assert.Equal(new HashSet<long> { 10 }, await _db.GetRoomDayFirstSeqSetAsync(other));
        // After the delta batch and the index build, the sync cursor stands at 3, the highest
        // stored sequence.
        Assert.Equal(3, (await _db.GetOrCreateCursorAsync(_room)).LastSyncServerSeq);
    }

    [Fact]
    public async Task Members_missing_from_a_new_list_turn_inactive()
    {
        await _db.UpsertRoomMetaAsync(_room, (byte)Baton.Model.Contracts.RoomType.Dm, null, DateTime.Now);
        var joined = new DateTime(2026, 1, 1);
        await _db.UpsertRoomMembersBasicAsync(_room, new[] { ("me", (short)0, joined, true), ("peer", (short)0, joined, true) });
        // With two active members, the DM peer of me is found.
        Assert.Equal("peer", await _db.ResolveDmPeerAccountAsync(_room, "me"));

        // The new list holds only ME, so peer, missing from it, turns inactive and no peer is
        // resolved.
        await _db.UpsertRoomMembersBasicAsync(_room, new[] { ("ME", (short)1, joined, true) });
        Assert.Null(await _db.ResolveDmPeerAccountAsync(_room, "me"));
    }
}
