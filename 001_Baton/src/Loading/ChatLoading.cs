/*
 * Prepares a signed-in user's chat data on the device. RunAsync reads the logon id from
 * preferences, initializes the local SQLite store, fetches a compact list of recent rooms from the
 * relay, and stores a meta row and a summary row for each room. It then passes those rooms to
 * BackFill, newest message first, resends queued outbox messages, and rebuilds the day index. The
 * same HttpClient and local context serve every step, in that order. An exception from the fetch
 * or the backfill propagates out of RunAsync and skips all later steps.
 */
using System.Globalization;
using System.Linq;
using System.Net.Http.Json;
using System.Text.Json;
using Baton.Chat.DTO;
using Baton.Chat.Service;
using Baton.SQLite;
using Microsoft.Maui.Storage;
using Microsoft.Maui.ApplicationModel;

namespace Baton.Loading
{
    public sealed class DeviceCapacityExceededException : Exception
    {
        public DeviceCapacityExceededException(string message) : base(message) { }
    }

    public sealed class ChatLoading
    {
        private readonly HttpClient _http;
        private readonly SQLiteDbContext _local;
        private const string RELAY_SEND = "ChatRelay/send";
        private const string RELAY_ROOMS_COMPACT = "ChatRelay/rooms/compact";

        /// <summary>
        /// Web defaults plus case-insensitive matching let relay fields such as ack, messageId and
        /// serverSeq bind whatever casing the server uses.
        /// </summary>
        private readonly JsonSerializerOptions _json = new(JsonSerializerDefaults.Web) { PropertyNameCaseInsensitive = true };

        public ChatLoading(HttpClient http, SQLiteDbContext local)
        {
            _http = http;
            _local = local;
        }

        // ① Compact 방 목록 호출
        private async Task<List<RelayRoomCompactItem>> FetchRoomsCompactAsync(string userId, int take, CancellationToken ct)
        {
            // Always asks for page 1, so take caps the room count; for example userId "a b" with
            // take 20 gives "ChatRelay/rooms/compact?userId=a%20b&page=1&size=20".
            var url = $"{RELAY_ROOMS_COMPACT}?userId={Uri.EscapeDataString(userId)}&page=1&size={take}";
            using var res = await _http.GetAsync(url, ct).ConfigureAwait(false);
            // A non-success status throws here, before anything is written locally; a JSON null
            // body falls back to an empty list below.
            res.EnsureSuccessStatusCode();
            var json = await res.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            return JsonSerializer.Deserialize<List<RelayRoomCompactItem>>(json, _json) ?? new();
        }

        /// <summary>
        /// 메인 채팅 초기 로더(모바일):
        /// 1) compact로 가벼운 방 요약 수집 (메타/멤버는 백필이 로컬 ETag로 동기화)
        /// 2) Case A(서버>로컬) / Case B(서버==로컬) 즉시 백필
        /// 3) 로컬>서버 Outbox 재전송
        /// </summary>
        public async Task<bool> RunAsync(int recentRoomCount = 20, CancellationToken ct = default)
        {
            // With a null default, a missing key yields null and the check below stops the run.
            var logonId = Preferences.Get("LogonId", null);

            if (string.IsNullOrWhiteSpace(logonId))
                throw new InvalidOperationException("로그인 정보가 없습니다.");

            // The store must be ready before the upserts and outbox reads that follow.
            await _local.InitializeAsync().ConfigureAwait(false);

            // ① compact
            var rooms = await FetchRoomsCompactAsync(logonId, recentRoomCount, ct).ConfigureAwait(false);

            foreach (var r in rooms)
            {
                // Room meta and summary are written for every returned room before any backfill
                // starts. The ETags are left to the backfill, which stores those of the meta and
                // members it reads, so it asks for what changed since then.
                await _local.UpsertRoomMetaAsync(r.RoomId, 0, null, r.UpdatedAt).ConfigureAwait(false);

                await _local.UpsertRoomAsync(new RoomLocal       // ← 서버 요약 막대기 저장
                {
                    RoomId = r.RoomId,
                    LastServerSeq = r.LastServerSeq,
                    LastMessageTs = r.LastMessageTs
                }).ConfigureAwait(false);
            }

            // ② Case A / Case B 백필
            var backFill = new BackFill(_http, _local, logonId);
            // Rooms with no last message sort as DateTime.MinValue and come last; the query is
            // lazy and is only enumerated inside BackFill.
            var snaps = rooms
                .OrderByDescending(x => x.LastMessageTs ?? DateTime.MinValue)
                .Select(x => (roomId: x.RoomId, serverLastSeq: x.LastServerSeq, lastMessageTs: x.LastMessageTs));

            await backFill.BackfillRoomsIfNeededAsync(
                snaps,
                4,
                200,
                true,
                true,
                true,
                ct).ConfigureAwait(false);

            // ③ 로컬 > 서버 Outbox 재전송
            await ResendOutboxAsync(logonId!, ct).ConfigureAwait(false);
            // Built last so the index covers both backfilled messages and acknowledged outbox
            // messages.
            await _local.BuildChatDayIndexAsync().ConfigureAwait(false);
            return true;
        }

        // ④ Outbox 재전송
        private async Task ResendOutboxAsync(string logonId, CancellationToken ct)
        {
            const int OutboxBatchSize = 20;
            // Processes batches of 20 and stops only when DequeuePendingAsync returns an empty
            // batch.
            while (true)
            {
                var pending = await _local.DequeuePendingAsync(OutboxBatchSize).ConfigureAwait(false);
                if (pending.Count == 0)
                    break;

                foreach (var o in pending)
                {
                    // Cancellation checked here escapes the loop and leaves the rest of the batch
                    // unmarked, but a cancellation raised inside the request is caught below and
                    // marks that item failed.
                    ct.ThrowIfCancellationRequested();
                    var failed = false;
                    try
                    {
                        var req = new RelaySendRequest
                        {
                            RoomId = o.RoomId,
                            SenderId = logonId,
                            Content = o.Content,
                            MessageType = o.MessageType ?? "text",
                            ClientTempId = o.TempClientId
                        };

                        using var content = new StringContent(JsonSerializer.Serialize(req, _json), System.Text.Encoding.UTF8, "application/json");
                        using var resp = await _http.PostAsync(RELAY_SEND, content, ct).ConfigureAwait(false);
                        resp.EnsureSuccessStatusCode();

                        var json = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                        // If the body has no ack, ApplyAckAsync receives nulls; the message id is
                        // formatted with the invariant culture.
                        var ack = JsonSerializer.Deserialize<RelaySendResponse>(json, _json)?.ack;

                        await _local.ApplyAckAsync(o.TempClientId, ack?.messageId?.ToString(CultureInfo.InvariantCulture), ack?.serverSeq, ack?.createdAt).ConfigureAwait(false);
                    }
                    catch
                    {
                        failed = true;
                    }

                    // Marking happens outside the catch, so an error while marking propagates
                    // instead of being swallowed.
                    if (failed)
                        await _local.MarkOutboxFailedAsync(o.TempClientId).ConfigureAwait(false);
                }
            }
        }
    }
}
