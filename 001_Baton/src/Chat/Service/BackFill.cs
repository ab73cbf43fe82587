/*
 * Pulls chat data from a relay server over HTTP and writes it into the local SQLite context. Room
 * messages are paged by server sequence, room members and room metadata are fetched with ETag
 * conditional requests, and a global compact account list is paged by update time.
 * BackfillRoomsIfNeededAsync drives many rooms at once: it orders them by recency and runs each
 * room's message, member and meta sync under a semaphore. It waits for every room and then runs
 * the account sync once. Progress is kept in the local sync cursor, the stored ETags and a
 * Preferences key, so repeated runs fetch only what changed.
 */
using Baton.Chat.DTO;
using Baton.SQLite;
using Microsoft.Maui.Storage;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Baton.Chat.Service
{
    public sealed class BackFill
    {
        private readonly HttpClient _http;
        private readonly SQLiteDbContext _local;
        /// <summary>
        /// Sent as the userId query value on every delta request, so the relay pages messages for
        /// this user.
        /// </summary>
        private readonly string _userId;

        /// <summary>
        /// Relative paths, so they resolve against the HttpClient's BaseAddress; the {0} templates
        /// take a room Guid through string.Format.
        /// </summary>
        private const string RELAY_META = "ChatRelay/rooms/{0}/meta";
        private const string RELAY_DELTA = "ChatRelay/delta";
        private const string RELAY_MEMBERS = "ChatRelay/rooms/{0}/members";
        private const string RELAY_ACCOUNTS = "ChatRelay/accounts/compact";
        /// <summary>
        /// One options instance is shared by every deserialization here, mapping JSON names onto
        /// the PascalCase record and DTO properties regardless of case.
        /// </summary>
        private readonly JsonSerializerOptions _json = new(JsonSerializerDefaults.Web)
        {
            PropertyNameCaseInsensitive = true
        };
        public BackFill(HttpClient http, SQLiteDbContext local, string userId)
        {
            _http = http; _local = local; _userId = userId;
        }

        // 방 메타 ETag-If 처리
        private async Task EnsureRoomMetaIfChangedAsync(Guid roomId, CancellationToken ct = default)
        {
            var etag = await _local.GetRoomMetaEtagAsync(roomId).ConfigureAwait(false);
            using var req = new HttpRequestMessage(HttpMethod.Get, string.Format(RELAY_META, roomId));
            // The ETag is stored without quotes, so it is wrapped in quotes here to form a valid
            // entity tag, and Trim('"') strips them again on the way back in.
            if (!string.IsNullOrWhiteSpace(etag))
                req.Headers.TryAddWithoutValidation("If-None-Match", $"\"{etag}\"");

            using var res = await _http.SendAsync(req, ct).ConfigureAwait(false);
            // A 304 means the local meta is current, so nothing is written and the stored ETag
            // stays as it was.
            if (res.StatusCode == System.Net.HttpStatusCode.NotModified) return;

            // Any other non-success status throws, which fails this room's task and surfaces from
            // Task.WhenAll in the multi-room caller.
            res.EnsureSuccessStatusCode();

            // 서버가 ETag 헤더 내려줄 때 정리(없어도 Upsert는 진행)
            var etagRaw = res.Headers.ETag?.Tag?.Trim('"');

            var body = await res.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            // A JSON body of null throws instead of writing an empty row.
            var meta = JsonSerializer.Deserialize<RoomMetaDto>(body, _json) ?? throw new InvalidOperationException("invalid meta");
            // The row is keyed by the RoomId from the body, while the ETag below is stored under
            // the roomId argument; DateTime.Now supplies a local-time stamp.
            await _local.UpsertRoomMetaAsync(meta.RoomId, meta.RoomType, meta.Name, DateTime.Now).ConfigureAwait(false);

            // ETag 저장
            if (!string.IsNullOrWhiteSpace(etagRaw))
                await _local.SetRoomMetaEtagAsync(roomId, etagRaw).ConfigureAwait(false);
        }

        /// <summary>
        /// 한 방을 서버 마지막 시퀀스까지 순차로 백필합니다. (after 기반)
        /// </summary>
        public async Task BackfillRoomIfNeededAsync(Guid roomId, long serverLastSeq, int take = 200, CancellationToken ct = default)
        {
            // Example: cursor at 350, serverLastSeq 500, take 200. One fetch after 350 returns
            // sequences 351 to 500, the max becomes 500, the cursor moves to 500 and the loop
            // ends.
            var cur = await _local.GetOrCreateCursorAsync(roomId).ConfigureAwait(false);
            if (cur.LastSyncServerSeq >= serverLastSeq) return;

            // A negative stored cursor is clamped so the first request asks for everything after
            // 0.
            long after = Math.Max(0, cur.LastSyncServerSeq);
            while (after < serverLastSeq)
            {
                var page = await FetchDeltaAsync(roomId, _userId, after, take, ct).ConfigureAwait(false);
                // An empty page ends the loop even if the cursor is still below serverLastSeq; the
                // cursor is left unchanged.
                if (page.Count == 0) break;

                // Messages are written before the cursor moves, so a failure between the two steps
                // refetches the page instead of skipping it.
                await _local.UpsertDeltaBatchAsync(page).ConfigureAwait(false);

                var maxSeq = page.Max(m => m.ServerSeq);
                if (maxSeq <= after) break; // 진행 불가 방지
                after = maxSeq;

                // The cursor is saved after every page, so progress survives a later failure or
                // cancellation.
                await _local.UpdateSyncCursorAsync(roomId, after).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// 여러 방을 병렬로 백필
        /// - rooms: 최근 메시지 시각/서버 시퀀스 내림차순으로 처리
        /// - alsoSyncMembers: 각 방 멤버 동기화(ETag+upsert)
        /// - alsoSyncAccounts: 전역 계정 compact 증분 동기화(updatedAfter+upsert)
        /// - alsoSyncMeta: 각 방 메타 동기화(ETag+upsert)
        /// </summary>
        public async Task BackfillRoomsIfNeededAsync(
            IEnumerable<(Guid roomId, long serverLastSeq, DateTime? lastMsgDt)> rooms,
            int maxDegreeOfParallelism = 4,
            int take = 200,
            bool alsoSyncMembers = true,
            bool alsoSyncAccounts = true,
            bool alsoSyncMeta = true,
            CancellationToken ct = default)
        {
            // Rooms with no last message time sort last, and ties go to the higher sequence;
            // ToList enumerates the input only once.
            var ordered = rooms
                .OrderByDescending(r => r.lastMsgDt ?? DateTime.MinValue)
                .ThenByDescending(r => r.serverLastSeq)
                .ToList();

            // Not disposed: after a cancelled wait the rooms already running still release it.
            var throttler = new SemaphoreSlim(maxDegreeOfParallelism);
            var tasks = new List<Task>(ordered.Count);

            foreach (var r in ordered)
            {
                // Waiting before each start keeps at most maxDegreeOfParallelism rooms running. If
                // ct cancels here, the method throws before Task.WhenAll, so rooms already started
                // are not awaited.
                await throttler.WaitAsync(ct).ConfigureAwait(false);
                tasks.Add(Task.Run(async () =>
                {
                    // Within a room, messages come first, then members, then meta; an exception in
                    // one step skips the later steps for that room, and the finally frees the slot
                    // either way.
                    try
                    {
                        // 1) 메시지 백필
                        await BackfillRoomIfNeededAsync(r.roomId, r.serverLastSeq, take, ct).ConfigureAwait(false);

                        // 2) 방 멤버 동기화
                        if (alsoSyncMembers)
                        {
                            // The member IDs this returns are not used here.
                            await EnsureRoomMembersIfChangedAsync(r.roomId, ct).ConfigureAwait(false);
                        }
                        // 3) 방 메타 동기화
                        if (alsoSyncMeta)
                        {
                            await EnsureRoomMetaIfChangedAsync(r.roomId, ct).ConfigureAwait(false);
                        }
                    }
                    finally { throttler.Release(); }
                }, ct));
            }

            // Waits for every room; if any failed, the exception is rethrown and the account sync
            // below does not run.
            await Task.WhenAll(tasks).ConfigureAwait(false);

            // 4) 계정 compact 증분 동기화
            if (alsoSyncAccounts)
            {
                // Accounts are global rather than per room, so they are synced once after all
                // rooms finish.
                await BackfillAccountsCompactIncrementalAsync(ct).ConfigureAwait(false);
            }
        }

        // 기존 시그니처 유지: lastMsgDt 없이 (roomId, seq)만 넘길 때
        public Task BackfillRoomsIfNeededAsync(
            IEnumerable<(Guid roomId, long serverLastSeq)> rooms,
            int maxDegreeOfParallelism = 4,
            int take = 200,
            bool alsoSyncMembers = true,
            bool alsoSyncAccounts = true,
            bool alsoSyncMeta = true,
            CancellationToken ct = default)
        {
            // With no message time, the ordering falls back to serverLastSeq descending alone.
            var enriched = rooms.Select(r => (r.roomId, r.serverLastSeq, (DateTime?)null));
            return BackfillRoomsIfNeededAsync(enriched, maxDegreeOfParallelism, take, alsoSyncMembers, alsoSyncAccounts, alsoSyncMeta, ct);
        }

        // ===== Network calls =====
        private async Task<List<DeltaMessageDto>> FetchDeltaAsync(Guid roomId, string userId, long after, int take, CancellationToken ct)
        {
            // The Guid needs no escaping, while userId is escaped because it is arbitrary text.
            var url = $"{RELAY_DELTA}?roomId={roomId}&userId={Uri.EscapeDataString(userId)}&after={after}&take={take}";
            using var res = await _http.GetAsync(url, ct).ConfigureAwait(false);
            res.EnsureSuccessStatusCode();
            var payload = await res.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            var result = JsonSerializer.Deserialize<InternalDeltaResult>(payload, _json);
            // A missing result or Messages list becomes an empty page, which stops the backfill
            // loop.
            var raw = result?.Messages ?? new List<InternalMessage>();

            // A null message id stays null, a missing type becomes "text", each attachment copies
            // its parent's message id, and null attachments stay null.
            var list = raw.Select(m => new DeltaMessageDto
            {
                RoomId = m.RoomId,
                MessageId = m.MessageId?.ToString(),
                ServerSeq = m.ServerSeq,
                SenderId = m.SenderId,
                MessageType = m.MessageType ?? "text",
                Content = m.Content,
                ClientTempId = m.ClientTempId,
                CreatedAt = m.CreatedAt,
                EditedAt = m.EditedAt,
                DeletedAt = m.DeletedAt,
                Attachments = m.Attachments?.Select(a => new DeltaAttachmentDto
                {
                    MessageId = m.MessageId?.ToString(),
                    StoragePath = a.StoragePath,
                    OriginalName = a.OriginalName,
                    MimeType = a.MimeType,
                    SizeBytes = a.SizeBytes,
                    Sha256Base64 = a.Sha256,
                    Width = a.Width,
                    Height = a.Height,
                    DurationMs = a.DurationMs
                }).ToList()
            }).ToList();

            return list;
        }

        /// <summary>
        /// Only RoomId, RoomType and Name are written locally.
        /// </summary>
        private sealed record RoomMetaDto(Guid RoomId, byte RoomType, string Name, string CreatedBy, DateTime CreatedAt);

        /// <summary>
        /// Returns the distinct member user IDs when the list changed. On a 304 it returns an empty
        /// array, so an empty result can mean either no change or no members.
        /// </summary>
        public async Task<IReadOnlyList<string>> EnsureRoomMembersIfChangedAsync(Guid roomId, CancellationToken ct = default)
        {
            var etag = await _local.GetRoomMembersEtagAsync(roomId).ConfigureAwait(false);

            using var req = new HttpRequestMessage(HttpMethod.Get, string.Format(RELAY_MEMBERS, roomId));
            if (!string.IsNullOrWhiteSpace(etag))
                req.Headers.TryAddWithoutValidation("If-None-Match", $"\"{etag}\"");

            using var res = await _http.SendAsync(req, ct).ConfigureAwait(false);
            if (res.StatusCode == System.Net.HttpStatusCode.NotModified) return Array.Empty<string>();

            res.EnsureSuccessStatusCode();
            var etagRaw = res.Headers.ETag?.Tag?.Trim('"');

            var body = await res.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            // A null body is treated as no members and upserted as an empty set.
            var members = JsonSerializer.Deserialize<List<RoomMemberDto>>(body,_json) ?? new List<RoomMemberDto>();
            await _local.UpsertRoomMembersBasicAsync(
                roomId,
                members.Select(m => (m.UserId, m.Role, m.JoinedAt, m.IsActive))
            ).ConfigureAwait(false);

            if (!string.IsNullOrWhiteSpace(etagRaw))
                await _local.SetRoomMembersEtagAsync(roomId, etagRaw).ConfigureAwait(false);

            var memberIds = members.Select(m => m.UserId).Distinct().ToList();

            return memberIds;
        }

        /// <summary>
        /// Role, JoinedAt and IsActive are passed to the local upsert unchanged.
        /// </summary>
        private sealed record RoomMemberDto(string UserId, short Role, DateTime JoinedAt, bool IsActive);

        public async Task BackfillAccountsCompactIncrementalAsync(CancellationToken ct = default,int take=1000)
        {
            // DateTime.MinValue means no saved cursor, so updatedAfter is left out of the query
            // and the full list is paged.
            var updatedAfter = Preferences.ContainsKey("AccountsCompactUpdatedAfter")
                               ? Preferences.Get("AccountsCompactUpdatedAfter", DateTime.MinValue)
                               : DateTime.MinValue;

            // take만큼씩 페이지네이션
           
            while (true)
            {
                var url = $"{RELAY_ACCOUNTS}?take={take}";
                // The round-trip "O" format keeps full precision, and escaping protects its ':'
                // and '+' characters in the query.
                if (updatedAfter > DateTime.MinValue)
                    url += $"&updatedAfter={Uri.EscapeDataString(updatedAfter.ToString("O"))}";

                string body;
                DateTime maxUpdate;
                using (var res = await _http.GetAsync(url, ct).ConfigureAwait(false))
                {
                    res.EnsureSuccessStatusCode();
                    body = await res.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

                    var rows = JsonSerializer.Deserialize<List<AccountCompactRow>>(body, _json)
                               ?? new List<AccountCompactRow>();
                    // An empty page ends the sync with the saved cursor unchanged.
                    if (rows.Count == 0) break;

                    // Activate is not forwarded, and ThumbVersion is passed as a string, with null
                    // kept as null.
                    var mapped = rows.Select(a => (
                        a.LogonId, a.UsrId, a.Name, a.ThumbnailFile,
                        a.ThumbVersion?.ToString(), (DateTime?)a.UpdateAt
                    ));

                    await _local.UpsertUserProfilesAsync(mapped).ConfigureAwait(false);

                    // Example with take 3: rows at 10:00, 10:05 and 10:05 form a full page with
                    // min below max, so the next request starts one tick before 10:05 and reads
                    // both 10:05 rows again along with newer ones.
                    maxUpdate = rows.Max(r => r.UpdateAt);
                    // One tick is added so the next request excludes the newest row already
                    // stored. A full page may end inside a run of rows sharing that UpdateAt, so
                    // the next request starts one tick before it and fetches the run again; only
                    // a full page that is all one run moves past it.
                    updatedAfter = rows.Count == take && rows.Min(r => r.UpdateAt) < maxUpdate
                        ? maxUpdate.AddTicks(-1)
                        : maxUpdate.AddTicks(1);
                    // Saved after every page, so a later failure resumes from the last stored
                    // page.
                    Preferences.Set("AccountsCompactUpdatedAfter", updatedAfter);

                    // A short page means the newest rows have been reached.
                    if (rows.Count < take) break;

                    
                }                
            }
        }

        // 최소 DTO
        private sealed record AccountCompactRow(
            string LogonId,
            string UsrId,
            string Name,
            string ThumbnailFile,
            int? ThumbVersion,
            bool Activate,
            DateTime UpdateAt);
    }
}
