using Baton.SQLite;
using System.Collections.Concurrent;
using System.Net.Http;

namespace Baton.Chat.Service;

/// <summary>
/// Central one-stop object that the view-model (or any caller) can use to ensure that
///   1. the device's SQLite copy is up-to-date with the server, and
///   2. all intrinsic account metadata referenced inside messages (and elsewhere) is mirrored locally.
///
/// Typical flow when a conversation is opened:
/// <code>
/// await _backfill.InitializeForUserAsync(currentUserId); // once per login
/// await _backfill.EnsureRoomBackfillAsync(room.RoomId, room.LastSeq); // room messages
/// await _backfill.EnsureAccountsCompactAsync();                       // account metadata
/// </code>
/// </summary>
public sealed class ChatBackfillCoordinator : IChatBackfillCoordinator
{
    private readonly HttpClient _http;
    private readonly SQLiteDbContext _local;

    private BackFill? _backfill;
    public string CurrentUserId => _userId;
    private readonly ConcurrentDictionary<Guid, SemaphoreSlim> _roomLocks = new();
    private readonly SemaphoreSlim _userGate = new(1, 1);
    private string _userId = string.Empty;

    public ChatBackfillCoordinator(HttpClient http, SQLiteDbContext local)
    {
        _http = http;
        _local = local;
    }


    private DateTime _lastAccountsCompactRun = DateTime.MinValue;
    private static readonly TimeSpan AccountsInterval = TimeSpan.FromMinutes(30);
    private readonly SemaphoreSlim _accountsGate = new(1, 1);


    public async Task InitializeForUserAsync(string userId)
    {
        if (string.IsNullOrWhiteSpace(userId)) return;

        // Serializes user switches so two logins cannot each build a BackFill and race on which
        // one is kept.
        await _userGate.WaitAsync();

        try
        {
            // A repeat login with the same id, in any letter case, keeps the current BackFill
            // instead of building a new one.
            if (string.Equals(_userId, userId, StringComparison.OrdinalIgnoreCase)) return;
            _userId = userId;
            _backfill = new BackFill(_http, _local, _userId);

        }
        finally { _userGate.Release(); }
    }

    /// <summary>
    /// Every public operation except InitializeForUserAsync needs a user set first; calling before
    /// that throws.
    /// </summary>
    private BackFill Require()
    {
        return _backfill ?? throw new InvalidOperationException("Backfill not initialized. Call InitializeForUserAsync first.");
    }
    /// <summary>
    /// One semaphore per room, created on first use and kept for the coordinator's lifetime, so
    /// backfills of one room never overlap while other rooms run in parallel.
    /// </summary>
    private SemaphoreSlim GetRoomLock(Guid roomId) => _roomLocks.GetOrAdd(roomId, _ => new SemaphoreSlim(1, 1));

    // ---------------- Public API

    public async Task EnsureRoomsBackfillAsync(IEnumerable<(Guid roomId, long serverLastSeq, DateTime? lastMsgDt)> rooms,
    bool syncMembers = true, bool syncAccounts = false, bool syncMeta = true, CancellationToken ct = default)
    {
        // Runs with a limit of 4 and 200 per room; this path does not take the per-room locks.
        await Require().BackfillRoomsIfNeededAsync(rooms, 4, 200, alsoSyncMembers: syncMembers,
                      alsoSyncAccounts: syncAccounts, alsoSyncMeta: syncMeta, ct: ct).ConfigureAwait(false);
    }

    /// <summary>Fetch & persist the tail (or gap) for <paramref name="roomId"/>.</summary>
    public async Task EnsureRoomBackfillAsync(Guid roomId, long serverLastSeq, int take = 200, CancellationToken ct = default)
    {
        var bf = Require();

        var gate = GetRoomLock(roomId);
        await gate.WaitAsync(ct).ConfigureAwait(false);

        try
        {
            await bf.BackfillRoomIfNeededAsync(roomId, serverLastSeq, take, ct).ConfigureAwait(false);
        }
        finally { gate.Release(); }
    }

    /// <summary>Targeted fill when UI sees a gap between rendered seq and incoming event.</summary>
    public async Task EnsureGapBackfillAsync(Guid roomId, long targetServerSeq, CancellationToken ct = default)
    {
        // Zero or negative sequence numbers mean there is no target, so nothing is fetched.
        if (targetServerSeq <= 0) return;
        await EnsureRoomBackfillAsync(roomId, targetServerSeq, take: 200, ct).ConfigureAwait(false);
    }

    /// <summary>Pull (or refresh) metadata for accounts referenced by messages but still lacking a full record.</summary>
    public async Task EnsureAccountsCompactAsync(bool force = false, CancellationToken ct = default)
    {
        var bf = Require();
        // The interval is checked before taking the gate so callers inside the 30-minute window
        // return without waiting on a run in progress.
        if (!force && DateTime.Now - _lastAccountsCompactRun < AccountsInterval)
            return;

        // One gate for all rooms: only one account pass runs at a time.
        await _accountsGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Rechecked under the gate because another caller may have finished a run while this
            // one waited; without it two runs could happen back to back.
            if (!force && DateTime.Now - _lastAccountsCompactRun < AccountsInterval) return;

            await bf.BackfillAccountsCompactIncrementalAsync(ct, take: 1000).ConfigureAwait(false);

            // Stamped only after a successful run, so a failed run leaves the old time and the
            // next call tries again instead of waiting 30 minutes.
            _lastAccountsCompactRun = DateTime.Now;
        }
        catch (Exception)
        {
        }
        finally
        {
            _accountsGate.Release();
        }
    }



}
