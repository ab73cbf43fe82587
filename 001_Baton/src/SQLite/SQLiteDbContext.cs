using Baton.Chat.DTO;
using Baton.Model.Contracts;
using global::SQLite;
using Microsoft.Maui.Storage;
using SQLitePCL;

namespace Baton.SQLite;

/// <summary>
/// One instance owns the connection and the initialization state. Callers share it, so every method
/// relies on the connection's serialized mode rather than on its own locking.
/// </summary>
public sealed class SQLiteDbContext
{
    /// <summary>
    /// Opened with FullMutex in the constructor, so calls arriving from several threads are
    /// serialized by SQLite itself.
    /// </summary>
    private readonly SQLiteAsyncConnection _db;

    // 멱등 초기화 관리
    private Task? _initTask;
    /// <summary>
    /// Guards only the creation of the init task, so concurrent first callers end up awaiting the
    /// same task instead of starting two schema setups.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>
    /// The path is used as is. The file is created when missing because of the Create flag.
    /// </summary>
    public SQLiteDbContext(string dbPath)
    {
        try
        {
            // Registers the native SQLite provider for SQLitePCL. It must run before the
            // connection is constructed.
            SQLitePCL.Batteries_V2.Init();

            _db = new SQLiteAsyncConnection(
                dbPath,
                SQLiteOpenFlags.ReadWrite | SQLiteOpenFlags.Create | SQLiteOpenFlags.FullMutex
                );
        }
        catch (Exception e)
        {
            throw;
        }
    }

    // 외부에서 호출. 여러 번 와도 1회만 초기화
    public async Task InitializeAsync()
    {
        try
        {
            // Fast path: once initialization has finished successfully, later calls return without
            // touching the semaphore.
            if (_initTask is { IsCompletedSuccessfully: true })
                return;

            await _gate.WaitAsync().ConfigureAwait(false);
            try
            {
                // Only the first caller assigns the task. A faulted task stays in the field, so
                // later calls await it again and receive the same exception.
                _initTask ??= InnerInitAsync();
            }
            finally
            {
                _gate.Release();
            }

            // Awaited outside the semaphore so the gate is held only briefly while the actual
            // schema work runs.
            await _initTask.ConfigureAwait(false);
        }
        catch (Exception e)
        {
            throw;
        }
    }
    private async Task InnerInitAsync()
    {
        try
        {
            try
            {
                // Switching to WAL returns the resulting mode as a row, hence the scalar call. A
                // SQLiteException here is swallowed so initialization continues in the current
                // journal mode.
                await _db.ExecuteScalarAsync<string>("PRAGMA journal_mode=WAL;");
            }
            catch (SQLiteException)
            {
                // ignore (已是 WAL 等)
            }

            await _db.ExecuteAsync("PRAGMA synchronous=NORMAL;");
            await _db.ExecuteAsync("PRAGMA foreign_keys=OFF;");

            // 실제 테이블/인덱스 생성
            await _db.CreateTablesAsync(CreateFlags.None, typeof(RoomLocal), typeof(RoomMemberLocal), typeof(MessageLocal), typeof(RoomCursorLocal), typeof(OutboxLocal), typeof(AttachmentLocal), typeof(UserProfileLocal), typeof(ChatDayIndexLocal), typeof(KvLocal));

            // These unique indexes make the database reject a second row with the same server id,
            // the same (RoomId, ServerSeq) or the same ClientTempId. Sending previews all have
            // ServerSeq 0, so the sequence index covers only numbered rows; the earlier index over
            // every row is dropped.
            await _db.ExecuteAsync("CREATE UNIQUE INDEX IF NOT EXISTS IX_Msg_MessageId ON MessageLocal(MessageIdStr);");
            // The old index covered rows with sequence 0 too, so two sending previews in the same
            // room would collide. It is dropped before the partial replacement is created.
            await _db.ExecuteAsync("DROP INDEX IF EXISTS IX_Msg_Room_Seq;");
            // The WHERE clause limits uniqueness to numbered rows. Any number of previews with
            // ServerSeq 0 can then share a room.
            await _db.ExecuteAsync("CREATE UNIQUE INDEX IF NOT EXISTS IX_Msg_Room_ServerSeq ON MessageLocal(RoomId, ServerSeq) WHERE ServerSeq > 0;");
            // SQLite treats NULLs as distinct in unique indexes, so many rows without a temp id
            // are allowed while a repeated non-null temp id is rejected.
            await _db.ExecuteAsync("CREATE UNIQUE INDEX IF NOT EXISTS IX_Msg_TempId ON MessageLocal(ClientTempId);");

            // Supports time-ordered reads within a room. The room list ordering uses the
            // LastMessageTs index below.
            await _db.ExecuteAsync("CREATE INDEX IF NOT EXISTS IX_Msg_Room_Ts ON MessageLocal(RoomId, CreatedAt);");
            await _db.ExecuteAsync("CREATE INDEX IF NOT EXISTS IX_Room_LastTs ON RoomLocal(LastMessageTs);");
            await _db.ExecuteAsync("CREATE INDEX IF NOT EXISTS IX_Outbox_Created ON OutboxLocal(CreatedTs);");

            // One row per (room, day key). The day index builder relies on this pairing when it
            // inserts only keys it has not yet seen.
            await _db.ExecuteAsync("CREATE UNIQUE INDEX IF NOT EXISTS UX_ChatDayIndex_Room_Date ON ChatDayIndex(RoomId, DateKeyLocal);");
            await _db.ExecuteAsync("CREATE INDEX IF NOT EXISTS IX_ChatDayIndex_Room ON ChatDayIndex(RoomId);");
            await _db.ExecuteAsync("CREATE INDEX IF NOT EXISTS IX_RoomMember_Room ON RoomMemberLocal(RoomId);");
            await _db.ExecuteAsync("CREATE INDEX IF NOT EXISTS IX_RoomMember_RoomActive ON RoomMemberLocal(RoomId, IsActive);");
        }
        catch (Exception e)
        {
            throw;
        }
    }

    // 초기화 보장(내부도 동일)
    private async Task EnsureInit()
    {
        // Thin wrapper kept so internal callers use the same once-only path as external ones.
        try
        {
            await InitializeAsync().ConfigureAwait(false);
        }
        catch (Exception e)
        {
            throw;
        }
    }
    /// <summary>
    /// Inserts when the room id is new. Otherwise it overwrites name and type, keeps the larger
    /// LastServerSeq and replaces preview, timestamp and DM key only when the incoming value is
    /// non-null.
    /// </summary>
    public async Task UpsertRoomAsync(RoomLocal room)
    {
        try
        {
            await EnsureInit();

            var exist = await _db.FindAsync<RoomLocal>(room.RoomId).ConfigureAwait(false);
            if (exist == null)
            {
                await _db.InsertAsync(room).ConfigureAwait(false);
            }
            else
            {
                exist.Name = room.Name;
                exist.RoomType = room.RoomType;
                // Max keeps the room sequence from moving backwards. An existing 50 with an
                // incoming 40 stays 50.
                exist.LastServerSeq = Math.Max(exist.LastServerSeq, room.LastServerSeq);
                exist.LastMessagePreview = room.LastMessagePreview ?? exist.LastMessagePreview;
                exist.LastMessageTs = room.LastMessageTs ?? exist.LastMessageTs;
                exist.DmKeyHex = room.DmKeyHex ?? exist.DmKeyHex;
                await _db.UpdateAsync(exist).ConfigureAwait(false);
            }
        }
        catch (Exception e)
        {
            throw;
        }
    }

    /// <summary>
    /// Page is 1-based. Page 1 with size 50 skips 0, page 3 skips 100, and page 0 or below is
    /// clamped to skip 0. Rooms with a newer last message come first, with ties broken by higher
    /// sequence.
    /// </summary>
    public Task<List<RoomLocal>> GetRoomsOrderedAsync(int page = 1, int size = 50)
    {
        try
        {
            var skip = Math.Max(0, (page - 1) * size);
            // The query task is returned without awaiting, so query errors surface when the caller
            // awaits it, outside this try block.
            return _db.Table<RoomLocal>()
                .OrderByDescending(r => r.LastMessageTs)
                .ThenByDescending(r => r.LastServerSeq)
                .Skip(skip)
                .Take(size)
                .ToListAsync();
        }
        catch (Exception e)
        {
            throw;
        }
    }

    public async Task<RoomLocal?> FindRoomAsync(Guid roomId)
    {
        try
        {
            await EnsureInit().ConfigureAwait(false);
            return await _db.FindAsync<RoomLocal>(roomId).ConfigureAwait(false);
        }
        catch (Exception e)
        {
            throw;
        }
    }


    /// <summary>
    /// Returns the stored cursor for the room, or inserts and returns one with both sequences at 0.
    /// </summary>
    public async Task<RoomCursorLocal> GetOrCreateCursorAsync(Guid roomId)
    {
        try
        {
            await EnsureInit();

            var c = await _db.FindAsync<RoomCursorLocal>(roomId).ConfigureAwait(false);
            if (c != null) return c;

            c = new RoomCursorLocal
            {
                RoomId = roomId,
                LastReadServerSeq = 0,
                LastSyncServerSeq = 0
            };
            await _db.InsertAsync(c).ConfigureAwait(false);
            return c;
        }
        catch (Exception e)
        {
            throw;
        }
    }

    /// <summary>
    /// The sync cursor only moves forward. Calling with a value at or below the stored one writes
    /// nothing.
    /// </summary>
    public async Task UpdateSyncCursorAsync(Guid roomId, long serverSeq)
    {
        try
        {
            var c = await GetOrCreateCursorAsync(roomId).ConfigureAwait(false);
            if (serverSeq > c.LastSyncServerSeq)
            {
                c.LastSyncServerSeq = serverSeq;
                await _db.UpdateAsync(c).ConfigureAwait(false);
            }
        }
        catch (Exception e)
        {
            throw;
        }
    }

    /// <summary>
    /// Same forward-only rule as the sync cursor, applied to the read position.
    /// </summary>
    public async Task UpdateReadCursorAsync(Guid roomId, long lastReadServerSeq)
    {
        try
        {
            var c = await GetOrCreateCursorAsync(roomId).ConfigureAwait(false);
            if (lastReadServerSeq > c.LastReadServerSeq)
            {
                c.LastReadServerSeq = lastReadServerSeq;
                await _db.UpdateAsync(c).ConfigureAwait(false);
            }
        }
        catch (Exception e)
        {
            throw;
        }
    }

    /// <summary>
    /// Stores one pushed message inside a transaction, then refreshes the room summary and possibly
    /// the sync cursor. A missing CreatedAt is replaced with the local current time for both the
    /// row and the room timestamp.
    /// </summary>
    public async Task UpsertFromReceiveAsync(ReceiveMessageDto m)
    {
        try
        {
            await EnsureInit();
            await _db.RunInTransactionAsync(conn =>
            {
                try
                {
                    var local = new MessageLocal
                    {
                        MessageIdStr = m.MessageId,
                        RoomId = m.RoomId,
                        ServerSeq = m.ServerSeq,
                        SenderId = m.SenderId,
                        MessageType = m.MessageType,
                        Content = m.Content,
                        ClientTempId = m.ClientTempId,
                        CreatedAt = m.CreatedAt ?? DateTime.Now,
                        LocalState = LocalMessageState.Synced
                    };
                    // Merges with any existing row, such as the sender's own preview found by
                    // ClientTempId, instead of inserting a second copy.
                    UpsertMessageCore(conn, local);
                }
                catch (Exception e)
                {
                    throw;
                }
            });

            // 채팅방 메타 갱신
            await TouchRoomFromMessageAsync(m.RoomId, m.Content, m.ServerSeq, m.CreatedAt ?? DateTime.Now)
                .ConfigureAwait(false);

            // The sync cursor means everything up to it is stored, so a received message moves it
            // only when it is the next one; after a gap it stays for the backfill to fill.
            var cursor = await GetOrCreateCursorAsync(m.RoomId).ConfigureAwait(false);
            // With a stored cursor of 10, message 11 moves it to 11, while message 13 leaves it at
            // 10 because 11 and 12 are still missing.
            if (m.ServerSeq == cursor.LastSyncServerSeq + 1)
                await UpdateSyncCursorAsync(m.RoomId, m.ServerSeq).ConfigureAwait(false);
        }
        catch (Exception e)
        {
            throw;
        }
    }

    /// <summary>
    /// Stores a batch of delta messages in one transaction. A null or empty input returns before
    /// any write. The room summary and sync cursor are then updated once, using the message with
    /// the highest ServerSeq.
    /// </summary>
    public async Task UpsertDeltaBatchAsync(IEnumerable<DeltaMessageDto> items)
    {
        try
        {
            await EnsureInit();

            // Materialized once so the transaction and the later max lookups read the same items.
            var list = items?.ToList() ?? [];
            if (list.Count == 0) return;

            await _db.RunInTransactionAsync(conn =>
            {
                try
                {
                    foreach (var m in list)
                    {
                        var local = new MessageLocal
                        {
                            MessageIdStr = m.MessageId,
                            RoomId = m.RoomId,
                            ServerSeq = m.ServerSeq,
                            SenderId = m.SenderId,
                            MessageType = m.MessageType ?? string.Empty,
                            Content = m.Content,
                            ClientTempId = m.ClientTempId,
                            CreatedAt = m.CreatedAt,
                            EditedAt = m.EditedAt,
                            DeletedAt = m.DeletedAt,
                            LocalState = LocalMessageState.Synced
                        };
                        UpsertMessageCore(conn, local);
                    }
                }
                catch (Exception e)
                {
                    throw;
                }
            });

            // 채팅방 메타 갱신(배치 중 최대 serverSeq 기준 이벤트 한 번)
            var last = list.Max(x => x.ServerSeq);
            // The room and content for the summary come from this highest-sequence item. Its
            // RoomId is used for both the summary and the cursor.
            var lastMsg = list.OrderByDescending(x => x.ServerSeq).First();
            await TouchRoomFromMessageAsync(lastMsg.RoomId, lastMsg.Content, last, lastMsg.CreatedAt)
                .ConfigureAwait(false);

            // Unlike the single-receive path, the cursor jumps straight to the batch maximum
            // without checking for gaps.
            await UpdateSyncCursorAsync(lastMsg.RoomId, last).ConfigureAwait(false);
        }
        catch (Exception e)
        {
            throw;
        }
    }

    /// <summary>
    /// Runs on the transaction's synchronous connection. It looks for one existing row in priority
    /// order (server id, then room plus sequence, then temp id) and inserts only when all three
    /// miss.
    /// </summary>
    private static void UpsertMessageCore(SQLiteConnection conn, MessageLocal m)
    {
        try
        {
            // 1) 우선순위: MessageIdStr → (RoomId, ServerSeq) → ClientTempId
            MessageLocal? exist = null;

            // Blank or null server ids skip this lookup, so unsent previews are never matched on
            // an empty id.
            if (!string.IsNullOrWhiteSpace(m.MessageIdStr))
                exist = conn
                    .Table<MessageLocal>()
                    .FirstOrDefault(x => x.MessageIdStr == m.MessageIdStr);

            // The room and sequence lookup always runs when the id lookup found nothing, whatever
            // the incoming sequence.
            exist ??= conn
                .Table<MessageLocal>()
                .FirstOrDefault(x => x.RoomId == m.RoomId && x.ServerSeq == m.ServerSeq);

            // Example: a preview has temp id T and sequence 0. An incoming row with id X, sequence
            // 42 and temp id T misses the first two lookups and is found here, then merged into id
            // X, sequence 42 and Synced.
            if (exist == null && !string.IsNullOrWhiteSpace(m.ClientTempId))
                exist = conn
                    .Table<MessageLocal>()
                    .FirstOrDefault(x => x.ClientTempId == m.ClientTempId);

            if (exist == null)
            {
                conn.Insert(m);
                return;
            }

            // Identifiers already on the row win: an existing server id or temp id is never
            // overwritten, only filled when empty.
            exist.MessageIdStr = exist.MessageIdStr ?? m.MessageIdStr;
            // Keeps the higher sequence, so a preview at 0 takes the server value while a known
            // sequence is not lowered.
            exist.ServerSeq = Math.Max(exist.ServerSeq, m.ServerSeq);
            exist.SenderId = m.SenderId;
            exist.MessageType = m.MessageType;
            // A null incoming content keeps the stored text. Sender and type are always replaced.
            exist.Content = m.Content ?? exist.Content;
            exist.ClientTempId = exist.ClientTempId ?? m.ClientTempId;
            // The original creation time is kept unless the stored value is the DateTime default.
            exist.CreatedAt = exist.CreatedAt == default ? m.CreatedAt : exist.CreatedAt;
            // Edit and delete stamps are only set or replaced, never cleared by a null input.
            exist.EditedAt = m.EditedAt ?? exist.EditedAt;
            exist.DeletedAt = m.DeletedAt ?? exist.DeletedAt;
            exist.LocalState = LocalMessageState.Synced;

            conn.Update(exist);
        }
        catch (Exception e)
        {
            throw;
        }
    }

    /// <summary>
    /// Keyset page of a room's messages, returned oldest first. With beforeServerSeq 100 and take
    /// 20 over contiguous sequences, it returns 80 through 99.
    /// </summary>
    public async Task<List<MessageLocal>> GetRoomMessagesAsync(
        Guid roomId,
        int? beforeServerSeq = null,
        int take = 20)
    {
        try
        {
            var q = _db.Table<MessageLocal>().Where(x => x.RoomId == roomId);

            // Keyset paging: beforeServerSeq is the oldest sequence already shown, and only older messages
            // are returned.
            if (beforeServerSeq.HasValue) q = q.Where(x => x.ServerSeq < beforeServerSeq.Value);

            // Sorting descending and taking first picks the newest rows below the bound. Previews
            // with sequence 0 sort as oldest.
            var list = await q.OrderByDescending(x => x.ServerSeq)
                .Take(take)
                .ToListAsync();

            // Flips the newest-first page back to ascending so it can be prepended above already
            // shown messages.
            list.Reverse(); // 화면 프리펀드 방식에 맞춰 오름차순
            return list;
        }
        catch (Exception e)
        {
            throw;
        }
    }


    /// <summary>
    /// Rebuilds the first-sequence-per-day index from non-deleted messages, for all rooms or only
    /// one room. All work runs in one transaction, so cancellation or any error rolls back every
    /// insert and update.
    /// </summary>
    public async Task BuildChatDayIndexAsync(Guid? onlyRoomId = null, CancellationToken ct = default)
    {
        await EnsureInit().ConfigureAwait(false);

        await _db.RunInTransactionAsync(conn =>
        {
            // 0) 삭제 제외 메시지만 대상으로 (필요시 Type 조건 추가)
            var baseQ = conn.Table<MessageLocal>()
                .Where(m => m.DeletedAt == null);

            // 특정 방만 보정할 수도 있음
            if (onlyRoomId is Guid rid)
                baseQ = baseQ.Where(m => m.RoomId == rid);

            // 1) 로컬 TZ 기준 날짜(yyyyMMdd) & (Room, Day) 최초 seq 스캔
            //    SQLite에서 ToDate()가 없을 수 있어 m의 DateTime의 Date를 직접 계산
            //    MessageLocal.CreatedAt은 DateTime 이라고 가정
            //    (필요 시 UTC 저장이면 여기서 로컬 TZ로 변환)
            var msgs = baseQ.ToList() // LINQ to objects로 가져온 뒤 그룹핑 (데이터 크기에 따라 최적화 가능)
                .OrderBy(m => m.RoomId)
                .ThenBy(m => m.CreatedAt) // 로컬 시간
                .ThenBy(m => m.ServerSeq);

            // 2) 기존 인덱스 로드(Room별 맵)
            var allIdx = conn.Table<ChatDayIndexLocal>().ToList();
            // Existing rows are loaded up front and keyed by room then day key, so the loop
            // decides between insert and update without a query per message.
            var idxByRoom = allIdx.GroupBy(x => x.RoomId)
                .ToDictionary(g => g.Key, g => g.ToDictionary(x => x.DateKeyLocal, x => x));

            // 3) 순회하며 upsert (각 (Room, Day)의 최솟 seq만)
            Guid currentRoom = Guid.Empty;
            // Tracks day keys already handled for the current room. It is cleared on each room
            // change, which works because messages arrive grouped by RoomId.
            var seenDaysThisRoom = new HashSet<int>();

            foreach (var m in msgs)
            {
                // Checked once per message. Throwing inside the transaction makes it roll back.
                ct.ThrowIfCancellationRequested();

                if (m.RoomId != currentRoom)
                {
                    currentRoom = m.RoomId;
                    seenDaysThisRoom.Clear();
                }

                // 로컬 date key
                int dk = m.CreatedAt.Year * 10_000 + m.CreatedAt.Month * 100 + m.CreatedAt.Day;

                // Only the first message of each day, in the RoomId, CreatedAt, ServerSeq order,
                // is considered. The day key is year times 10000 plus month times 100 plus day, so
                // day 5 of month 3 ends in 0305.
                if (!seenDaysThisRoom.Contains(dk))
                {
                    // 해당 Room/DateKey에 대해 최초 등장 seq만 기록 (정렬되어 있으므로 첫 메시지 seq가 곧 최솟값)
                    if (!idxByRoom.TryGetValue(m.RoomId, out var dayDict))
                    {
                        // New rooms get an empty day map, stored back so later days of the same
                        // room reuse it.
                        dayDict = new();
                        idxByRoom[m.RoomId] = dayDict;
                    }

                    if (!dayDict.TryGetValue(dk, out var row))
                    {
                        row = new ChatDayIndexLocal
                        {
                            RoomId = m.RoomId,
                            DateKeyLocal = dk,
                            FirstServerSeq = m.ServerSeq
                        };
                        // Kept in the map after inserting so a repeated key in this run is treated
                        // as existing.
                        conn.Insert(row); // 없는 경우만 INSERT
                        dayDict[dk] = row;
                    }
                    else if (m.ServerSeq < row.FirstServerSeq)
                    {
                        // An existing row is only ever lowered, never raised, so a stored smaller
                        // sequence survives the rebuild.
                        row.FirstServerSeq = m.ServerSeq;
                        conn.Update(row);
                    }

                    seenDaysThisRoom.Add(dk);
                }
            }
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns the set of first sequences per day for one room, so a caller can test whether a
    /// message starts a new day with a single lookup.
    /// </summary>
    public async Task<HashSet<long>> GetRoomDayFirstSeqSetAsync(Guid roomId)
    {
        await EnsureInit().ConfigureAwait(false);
        var rows = await _db.Table<ChatDayIndexLocal>()
            .Where(x => x.RoomId == roomId)
            .ToListAsync().ConfigureAwait(false);

        return rows.Select(x => x.FirstServerSeq).ToHashSet();
    }


    /// <summary>
    /// Same keyset page as GetRoomMessagesAsync, but it awaits initialization first and takes a
    /// long bound.
    /// </summary>
    public async Task<List<MessageLocal>> GetRecentMessagesAsync(Guid roomId, int pageSize = 30, long? beforeServerSeq = null)
    {
        try
        {
            await EnsureInit();

            var q = _db.Table<MessageLocal>().Where(x => x.RoomId == roomId);

            if (beforeServerSeq.HasValue)
                q = q.Where(x => x.ServerSeq < beforeServerSeq.Value);

            var list = await q
                .OrderByDescending(x => x.ServerSeq)
                .Take(pageSize)
                .ToListAsync()
                .ConfigureAwait(false);

            // Reversed to ascending order, matching the other page method.
            list.Reverse(); // UI 프리펌에 맞춰 오름차순으로
            return list;
        }
        catch (Exception e)
        {
            throw;
        }
    }


    // Outbox(오프라인 대기) 예시
    public async Task EnqueueOutboxAsync(
        Guid roomId,
        string tempClientId,
        string content,
        string messageType = "text")
    {
        // Writes two rows: the outbox entry for the sender loop and a local preview message. The
        // preview's sequence 0 and null server id let the later acknowledgement or receive find it
        // by temp id.
        try
        {
            await EnsureInit();

            var o = new OutboxLocal
            {
                TempClientId = tempClientId,
                RoomId = roomId,
                Content = content,
                MessageType = messageType,
                CreatedTs = DateTime.Now
            };
            await _db.InsertAsync(o).ConfigureAwait(false);

            // 우상단 "전송중" UI를 위해 로컬 미리보기 삽입
            var pending = new MessageLocal
            {
                MessageIdStr = null,
                RoomId = roomId,
                ServerSeq = 0,
                SenderId = CurrentUserIdProvider?.Invoke() ?? string.Empty,
                MessageType = messageType,
                Content = content,
                ClientTempId = tempClientId,
                CreatedAt = DateTime.Now,
                LocalState = LocalMessageState.Sending
            };
            await _db.InsertAsync(pending).ConfigureAwait(false);
        }
        catch (Exception e)
        {
            throw;
        }
    }

    /// <summary>
    /// Returns up to take outbox rows, oldest first, without removing them. Each returned row has
    /// its attempt count raised and its attempt time stamped. Rows stay until RemoveOutboxAsync or
    /// ApplyAckAsync deletes them.
    /// </summary>
    public async Task<List<OutboxLocal>> DequeuePendingAsync(int take = 20)
    {
        try
        {
            await EnsureInit();

            var now = DateTime.Now;
            var rows = await _db.Table<OutboxLocal>()
                .OrderBy(x => x.CreatedTs)
                .Take(take)
                .ToListAsync()
                .ConfigureAwait(false);

            // 백오프 등 규칙을 적용하고 싶다면 여기서 Attempt/LastAttempt 업데이트
            foreach (var r in rows)
            {
                // Counting is done at dequeue time, so a row fetched three times shows three
                // attempts even if no send was made.
                r.Attempt += 1;
                r.LastAttemptTs = now;
                await _db.UpdateAsync(r).ConfigureAwait(false);
            }

            return rows;
        }
        catch (Exception e)
        {
            throw;
        }
    }

    public Task RemoveOutboxAsync(string tempClientId)
    {
        try
        {
            // Deletes by the outbox primary key, the temp client id. No matching row means nothing
            // is deleted.
            return _db.DeleteAsync<OutboxLocal>(tempClientId);
        }
        catch (Exception e)
        {
            throw;
        }
    }

    /// <summary>
    /// Does nothing when the outbox row is already gone. Otherwise it counts another attempt and
    /// flags the matching preview message as Failed, keeping the outbox row for a later retry.
    /// </summary>
    public async Task MarkOutboxFailedAsync(string tempClientId)
    {
        try
        {
            await EnsureInit();
            var row = await _db.FindAsync<OutboxLocal>(tempClientId).ConfigureAwait(false);
            if (row != null)
            {
                row.Attempt += 1;
                row.LastAttemptTs = DateTime.Now;
                await _db.UpdateAsync(row).ConfigureAwait(false);

                // 보낸 메시지 미리보기의 LocalState를 Failed로 변경
                var pending = await _db.Table<MessageLocal>()
                    .FirstOrDefaultAsync(x => x.ClientTempId == tempClientId);
                if (pending != null)
                {
                    pending.LocalState = LocalMessageState.Failed;
                    await _db.UpdateAsync(pending).ConfigureAwait(false);
                }
            }
        }
        catch (Exception e)
        {
            throw;
        }
    }

    // ACK 확정 시(서버 교정) 보정
    public async Task ApplyAckAsync(string tempClientId, string? messageIdStr, long? serverSeq, DateTime? createdAt)
    {
        try
        {
            await EnsureInit();
            // Deleting the outbox row and correcting the preview happen in one transaction, so
            // neither change is stored without the other.
            await _db.RunInTransactionAsync(conn =>
            {
                try
                {
                    // Outbox 제거
                    conn.Delete<OutboxLocal>(tempClientId);

                    // meta 행을 찾아 보정
                    var meta = conn.Table<MessageLocal>().FirstOrDefault(x => x.ClientTempId == tempClientId);
                    if (meta != null)
                    {
                        // Null acknowledgement values keep what the preview already had. A
                        // sequence of 0 stays 0 when the server sends none.
                        meta.MessageIdStr = messageIdStr ?? meta.MessageIdStr;
                        meta.ServerSeq = serverSeq ?? meta.ServerSeq;
                        meta.CreatedAt = createdAt ?? meta.CreatedAt;
                        meta.LocalState = LocalMessageState.Synced;
                        conn.Update(meta);
                    }
                }
                catch (Exception e)
                {
                    throw;
                }
            });
        }
        catch (Exception e)
        {
            throw;
        }
    }

    // === 보조 메서드 ===
    public Func<string?>? CurrentUserIdProvider { get; set; }

    // 메시지를 적용하면서 RoomLocal 갱신
    private async Task TouchRoomFromMessageAsync(Guid roomId, string? preview, long serverSeq, DateTime ts)
    {
        try
        {
            // RoomLocal 없으면 만들어 둠 (MessageHub에서 RoomCreated를 보내지만, 방 생성 도중 역전될 수 있으니 방어)
            var room = await _db.FindAsync<RoomLocal>(roomId).ConfigureAwait(false) ?? new RoomLocal
            {
                RoomId = roomId,
                CreatedAt = DateTime.Now,
                CreatedBy = CurrentUserIdProvider?.Invoke() ?? string.Empty
            };

            room.LastMessagePreview = preview ?? room.LastMessagePreview;
            // The sequence keeps the maximum, but the timestamp is always replaced, so an older
            // message applied later sets an older LastMessageTs.
            room.LastServerSeq = Math.Max(room.LastServerSeq, serverSeq);
            room.LastMessageTs = ts;

            // UpdateAsync reports affected rows. Zero means the room did not exist yet, so the
            // same object is inserted instead.
            if (await _db.UpdateAsync(room).ConfigureAwait(false) == 0)
                await _db.InsertAsync(room).ConfigureAwait(false); // 최초엔 Insert
        }
        catch (Exception e)
        {
            throw;
        }
    }


    // Kv
    private static string MembersEtagKey(Guid roomId) => $"room:{roomId}:membersEtag";

    /// <summary>
    /// Keys look like room:{guid}:metaEtag. Members use a parallel key, so both tags for a room
    /// live side by side in the key/value table.
    /// </summary>
    private static string MetaEtagKey(Guid roomId) => $"room:{roomId}:metaEtag";

    // Kv API
    public async Task<string?> GetRoomMetaEtagAsync(Guid roomId)
    {
        await EnsureInit().ConfigureAwait(false);
        var r = await _db.FindAsync<KvLocal>(MetaEtagKey(roomId)).ConfigureAwait(false);
        // Null when no tag has been stored for the room yet.
        return r?.Value;
    }

    public async Task SetRoomMetaEtagAsync(Guid roomId, string etag)
    {
        await EnsureInit().ConfigureAwait(false);
        var key = MetaEtagKey(roomId);

        // Find and write run in one transaction so the insert or update choice cannot interleave
        // with another writer.
        await _db.RunInTransactionAsync(conn =>
        {
            var r = conn.Find<KvLocal>(key);
            if (r == null)
            {
                conn.Insert(new KvLocal { Key = key, Value = etag, UpdatedAt = DateTime.Now });
            }
            else
            {
                r.Value = etag;
                r.UpdatedAt = DateTime.Now;
                conn.Update(r);
            }
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// Upserts only the room's type, name and update time. On insert the last-message fields start
    /// empty, and on update they are left untouched.
    /// </summary>
    public async Task UpsertRoomMetaAsync(Guid roomId, byte roomType, string? name, DateTime updatedAt)
    {
        await EnsureInit().ConfigureAwait(false);

        await _db.RunInTransactionAsync(conn =>
        {
            var r = conn.Find<RoomLocal>(roomId);
            if (r == null)
            {
                conn.Insert(new RoomLocal
                {
                    RoomId = roomId,
                    RoomType = roomType,
                    Name = name,
                    LastMessageTs = null,
                    LastServerSeq = 0,
                    LastMessagePreview = null,
                    UpdatedAt = updatedAt
                });
            }
            else
            {
                r.RoomType = roomType;
                // A null name keeps the stored one, while the room type is always overwritten.
                r.Name = name ?? r.Name;
                r.UpdatedAt = updatedAt;
                conn.Update(r);
            }
        }).ConfigureAwait(false);
    }

    public async Task<string?> GetRoomMembersEtagAsync(Guid roomId)
    {
        await EnsureInit().ConfigureAwait(false);
        var key = MembersEtagKey(roomId);
        var r = await _db.FindAsync<KvLocal>(key).ConfigureAwait(false);
        return r?.Value;
    }

    /// <summary>
    /// Same upsert pattern as the meta tag, keyed with the members suffix.
    /// </summary>
    public async Task SetRoomMembersEtagAsync(Guid roomId, string etag)
    {
        await EnsureInit().ConfigureAwait(false);

        var key = MembersEtagKey(roomId);
        await _db.RunInTransactionAsync(conn =>
        {
            var r = conn.Find<KvLocal>(key);
            if (r == null)
                conn.Insert(new KvLocal { Key = key, Value = etag, UpdatedAt = DateTime.Now });
            else
            {
                r.Value = etag;
                r.UpdatedAt = DateTime.Now;
                conn.Update(r);
            }
        }).ConfigureAwait(false);
    }

    // 기본행(계정/역할/상태/활성/가입시간/표시이름)만 upsert & 종료된 멤버 비활성 처리
    public async Task UpsertRoomMembersBasicAsync(
        Guid roomId,
        IEnumerable<(string UserId, short Role, DateTime JoinedAt, bool IsActive)> items)
    {
        // Syncs the room's member list: listed users are updated or inserted, and stored members
        // absent from the list are marked inactive. An empty list therefore deactivates every
        // active member.
        await EnsureInit().ConfigureAwait(false);

        var list = items?.ToList() ?? [];
        await _db.RunInTransactionAsync(conn =>
        {
            // 현재 방의 기존 멤버 스냅샷
            var existing = conn.Table<RoomMemberLocal>().Where(x => x.RoomId == roomId).ToList();
            // User ids are matched case-insensitively. Stored ids in one room that differ only by
            // case make ToDictionary throw and roll back the transaction.
            var byId = existing.ToDictionary(x => x.UserId, x => x, StringComparer.OrdinalIgnoreCase);
            var newIds = new HashSet<string>(list.Select(x => x.UserId), StringComparer.OrdinalIgnoreCase);

            // upsert
            foreach (var it in list)
            {
                if (byId.TryGetValue(it.UserId, out var row))
                {
                    row.Role = it.Role;
                    row.JoinedAt = it.JoinedAt;
                    row.IsActive = it.IsActive;
                    conn.Update(row);
                }
                else
                {
                    conn.Insert(new RoomMemberLocal
                    {
                        RoomId = roomId,
                        UserId = it.UserId,
                        Role = it.Role,
                        JoinedAt = it.JoinedAt,
                        IsActive = it.IsActive
                    });
                }
            }

            // 서버에서 빠진 사용자 → 비활성
            foreach (var row in existing)
                if (!newIds.Contains(row.UserId) && row.IsActive)
                {
                    row.IsActive = false;
                    conn.Update(row);
                }
        }).ConfigureAwait(false);
    }

    // 프로필 일괄 upsert
    public async Task UpsertUserProfilesAsync(
        IEnumerable<(string LogonId, string UsrId, string? DisplayName, string? ThumbUrl, string? ThumbVersion,
            DateTime? UpdatedAt)> rows)
    {
        // Profiles are keyed by LogonId. A null or empty input returns before opening a
        // transaction.
        await EnsureInit().ConfigureAwait(false);

        var list = rows?.ToList() ?? [];
        if (list.Count == 0) return;

        await _db.RunInTransactionAsync(conn =>
        {
            foreach (var r in list)
            {
                var found = conn.Find<UserProfileLocal>(r.LogonId);
                if (found == null)
                    conn.Insert(new UserProfileLocal
                    {
                        LogonId = r.LogonId,
                        UsrId = r.UsrId,
                        DisplayName = r.DisplayName,
                        ThumbUrl = r.ThumbUrl,
                        ThumbVersion = r.ThumbVersion,
                        UpdatedAt = r.UpdatedAt
                    });
                else
                {
                    // On update, null fields in the input keep the stored values, so a partial
                    // profile never erases known data.
                    found.DisplayName = r.DisplayName ?? found.DisplayName;
                    found.UsrId = r.UsrId ?? found.UsrId;
                    found.ThumbUrl = r.ThumbUrl ?? found.ThumbUrl;
                    found.ThumbVersion = r.ThumbVersion ?? found.ThumbVersion;
                    found.UpdatedAt = r.UpdatedAt ?? found.UpdatedAt;
                    conn.Update(found);
                }
            }
        }).ConfigureAwait(false);
    }

    // === Profiles(공용계정) 조회 ===
    public async Task<UserProfileLocal?> FindUserProfileAsync(string logonId)
    {
        try
        {
            await EnsureInit();
            // Looks up by the LogonId primary key, the same key the upsert uses.
            return await _db.FindAsync<UserProfileLocal>(logonId).ConfigureAwait(false);
        }
        catch (Exception e)
        {
            throw;
        }
    }

    // === Profiles(공용계정) 조회 ===
    public async Task<UserProfileLocal?> FindUserProfileByUsrIdAsync(string usrId)
    {
        try
        {
            await EnsureInit();
            // Returns the first profile whose UsrId matches, or null.
            return await _db.Table<UserProfileLocal>().Where(p => p.UsrId == usrId).FirstOrDefaultAsync().ConfigureAwait(false);
        }
        catch (Exception e)
        {
            throw;
        }
    }

    /// <summary>
    /// 1:1 DM 방의 상대 LogonId (채팅방 제목·알림 공통)
    /// </summary>
    public async Task<string?> ResolveDmPeerAccountAsync(Guid roomId, string myUserId)
    {
        try
        {
            await EnsureInit().ConfigureAwait(false);
            var room = await _db.FindAsync<RoomLocal>(roomId).ConfigureAwait(false);
            // Only DM rooms are resolved. A missing room or any other type yields null.
            if (room == null || room.RoomType != (short)RoomType.Dm) return null;

            // The caller's id is trimmed before the comparison, and a null becomes empty so the
            // filter excludes nobody.
            myUserId = myUserId?.Trim() ?? string.Empty;
            var other = await _db.Table<RoomMemberLocal>()
                .Where(x => x.RoomId == roomId && x.IsActive && x.UserId != myUserId)
                .FirstOrDefaultAsync().ConfigureAwait(false);

            return other?.UserId;
        }
        catch (Exception e)
        {
            // Any failure, including during initialization, is turned into a null result.
            return null;
        }
    }

    /// <summary>
    /// 1:1 DM 제목용 <b>상대 표시명</b> (채팅방 제목·알림).
    /// 프로필 표시명이 없으면 상대 UserId.
    /// </summary>
    public async Task<string?> ResolveDmPeerDisplayNameAsync(Guid roomId, string myUserId)
    {
        try
        {
            await EnsureInit().ConfigureAwait(false);
            var room = await _db.FindAsync<RoomLocal>(roomId).ConfigureAwait(false);
            if (room == null || room.RoomType != (short)RoomType.Dm) return null;

            myUserId = myUserId?.Trim() ?? string.Empty;
            var other = await _db.Table<RoomMemberLocal>()
                .Where(x => x.RoomId == roomId && x.IsActive && x.UserId != myUserId)
                .FirstOrDefaultAsync().ConfigureAwait(false);
            if (other == null) return null;

            // The peer's UserId is used as the profile's LogonId key. Without a profile or display
            // name, the raw UserId is returned.
            var prof = await _db.FindAsync<UserProfileLocal>(other.UserId).ConfigureAwait(false);
            return prof?.DisplayName ?? other.UserId;   //Nick 겸용
        }
        catch (Exception e)
        {
            return null;
        }
    }


    // === 로컬 데이터 완전 초기화 ===
    // SQLite 스키마는 유지형으로 갈 거라 DROP 대신 DELETE + VACUUM권장
    public async Task ClearAllDataAsync()
    {
        try
        {
            // Clears every mapped table but keeps the schema, so the completed initialization
            // stays valid and the context can be reused at once.
            await EnsureInit();

            // 로컬 테이블이름/삭제순서
            await _db.DeleteAllAsync<RoomLocal>();
            await _db.DeleteAllAsync<RoomMemberLocal>();
            await _db.DeleteAllAsync<MessageLocal>();
            await _db.DeleteAllAsync<RoomCursorLocal>();
            await _db.DeleteAllAsync<OutboxLocal>();
            await _db.DeleteAllAsync<AttachmentLocal>();
            await _db.DeleteAllAsync<UserProfileLocal>();
            await _db.DeleteAllAsync<ChatDayIndexLocal>(); // 보조테이블(파생) 삭제
            await _db.DeleteAllAsync<KvLocal>();

            // VACUUM rewrites the file to give back the space freed by the deletes.
            await _db.ExecuteAsync("VACUUM;");

            // Also clears one app preference alongside the database so both start over together.
            Preferences.Remove("AccountsCompactUpdatedAfter");
        }
        catch (Exception e)
        {
            throw;
        }
    }
}
