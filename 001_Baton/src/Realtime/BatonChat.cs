/*
 * Receives chat messages over a SignalR hub and sends them through a REST relay, with a local
 * SQLite context recording both directions. ConnectAsync must finish before JoinRoomAsync, because
 * the hub object is only created there. Incoming hub messages are stored locally first and then
 * raised through MessageReceived. The set of joined rooms is kept so the rooms can be joined again
 * after an automatic reconnect. Sending queues an outbox row under a temporary id, posts it to the
 * relay, and applies the server's ack to the same id. After DisposeAsync, connecting, joining and
 * sending throw ObjectDisposedException.
 */
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Maui.Storage;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Baton.SQLite;

namespace Baton.Realtime
{
    /// <summary>채팅 SignalR Hub + REST 릴레이의 통합 endpoint</summary>
    public sealed class BatonChat : IAsyncDisposable
    {
        private readonly HttpClient _http;                                      // BaseAddress 기준 상대 경로("ChatRelay/send")로 전송
        private readonly SQLiteDbContext _local;
        private HubConnection? _hub;
        private readonly Func<string> _userIdProvider;                          // 발신자 ID 리졸버(미지정 시 Preferences "LogonId")
        private Task? _connectTask;                                             // 진행 중 ConnectAsync 재사용
        private readonly System.Net.Http.SocketsHttpHandler _customHandlerTemplate; // 핸들러 템플릿(ConnectCoreAsync에서 복제 생성)
        private volatile bool _disposed;                                        // DisposeAsync 이후 전송 거부
        public event Action<ReceiveMessageDto>? MessageReceived;

        /// <summary>
        /// Web defaults write camelCase names such as roomId and clientTempId in the request, and
        /// case-insensitive matching reads the response fields whatever their casing.
        /// </summary>
        private readonly JsonSerializerOptions _json = new JsonSerializerOptions(JsonSerializerDefaults.Web) { PropertyNameCaseInsensitive = true };
        private readonly HashSet<Guid> _joined = new HashSet<Guid>();           // 재연결 시 재조인할 방 목록
        /// <summary>
        /// Serializes the check-and-replace of _connectTask, so that concurrent ConnectAsync
        /// callers share one ConnectCoreAsync run.
        /// </summary>
        private readonly SemaphoreSlim _connectGate = new SemaphoreSlim(1, 1);

        public BatonChat(HttpClient http, SQLiteDbContext local, Func<string>? userIdProvider = null, SocketsHttpHandler? customHandler = null)
        {
            _http = http;
            _local = local;
            // A missing provider stays null; SendAsync's null-conditional call then falls back to
            // the stored "LogonId".
            _userIdProvider = userIdProvider!;
            _customHandlerTemplate = customHandler!;
        }

        /// <summary>
        /// Connecting and Reconnecting count as not connected, as does having no hub yet.
        /// </summary>
        public bool IsConnected => _hub is { State: HubConnectionState.Connected };
        public HubConnectionState? HubState => _hub?.State;

        public async Task ConnectAsync(string hubUrl, CancellationToken ct = default)
        {
            if (_disposed) throw new ObjectDisposedException(nameof(BatonChat));
            if (IsConnected) return; // 이미 연결됨 → 재연결 생략
            await _connectGate.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                // Checked again inside the gate because another caller may have finished
                // connecting while this one waited.
                if (IsConnected) return;
                // A running task is reused, while a finished one, whether it succeeded or faulted,
                // is replaced so a failed attempt can be retried. Only the first caller's token
                // reaches ConnectCoreAsync; later callers' tokens only bound their wait on the
                // gate.
                if (_connectTask is null || _connectTask.IsCompleted)
                    _connectTask = ConnectCoreAsync(hubUrl, ct);
            }
            finally { _connectGate.Release(); }
            // Awaited outside the gate so the semaphore is not held for the whole connect, and a
            // fault reaches every caller sharing this task.
            await _connectTask.ConfigureAwait(false);
        }

        private async Task ConnectCoreAsync(string hubUrl, CancellationToken ct)
        {
            try
            {
                // A hub that is Connecting or Reconnecting is kept and only waited on below; a new
                // one is built only when none exists or the old one is Disconnected.
                if (_hub is null || _hub.State is HubConnectionState.Disconnected)
                {
                    _hub = new HubConnectionBuilder()
                        .WithUrl(hubUrl, options =>
                        {
                            // 템플릿이 있으면 연결마다 복제한 새 핸들러 사용
                            if (_customHandlerTemplate is not null)
                                options.HttpMessageHandlerFactory = _ => CloneHandler(_customHandlerTemplate);
                        })
                        .WithAutomaticReconnect()
                        .Build();

                    // Handlers belong to one hub instance, so each newly built hub has to be wired
                    // again.
                    WireHubHandlers();
                }

                if (_hub.State == HubConnectionState.Disconnected)
                    await _hub.StartAsync(ct).ConfigureAwait(false);

                await WaitUntilActiveAsync(ct).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                throw;
            }
        }

        /// <summary>
        /// Each connection gets a fresh handler that copies only the listed settings, and every
        /// other setting stays at its default. Credentials, Proxy, SslOptions and ConnectCallback
        /// are object references, so all clones share those instances with the template.
        /// </summary>
        private static SocketsHttpHandler CloneHandler(SocketsHttpHandler src) =>
    new SocketsHttpHandler
    {
        AllowAutoRedirect = src.AllowAutoRedirect,
        AutomaticDecompression = src.AutomaticDecompression,
        ConnectTimeout = src.ConnectTimeout,
        PooledConnectionIdleTimeout = src.PooledConnectionIdleTimeout,
        PooledConnectionLifetime = src.PooledConnectionLifetime,
        MaxConnectionsPerServer = src.MaxConnectionsPerServer,
        UseCookies = src.UseCookies,
        UseProxy = src.UseProxy,
        EnableMultipleHttp2Connections = src.EnableMultipleHttp2Connections,
        Credentials = src.Credentials,
        Proxy = src.Proxy,
        SslOptions = src.SslOptions,
        ConnectCallback = src.ConnectCallback,
    };

        private void WireHubHandlers()
        {
            if (_hub is null) return;
            // 수신 메시지는 1인자 페이로드로 전달됨
            _hub.On<ReceiveMessageWire>("ReceiveMessageDto", async payload =>
            {
                try
                {
                    // Nullable wire fields get defaults here. For example, a payload with null
                    // senderId, serverSeq and messageType becomes SenderId "", ServerSeq 0 and
                    // MessageType "text". A null messageId stays null rather than becoming a
                    // string.
                    var dto = new ReceiveMessageDto
                    {
                        RoomId = payload.roomId,
                        SenderId = payload.senderId ?? string.Empty,
                        MessageId = payload.messageId?.ToString(),
                        ServerSeq = payload.serverSeq ?? 0L,
                        MessageType = payload.messageType ?? "text",
                        Content = payload.content,
                        ClientTempId = payload.clientTempId,
                        CreatedAt = payload.createdAt,
                    };
                    // Stored before the event is raised, so a subscriber that reads the local DB
                    // already finds the message. A failed store still reaches the subscribers; the
                    // sync cursor then stays behind it, so the room's backfill stores it later.
                    try { await _local.UpsertFromReceiveAsync(dto).ConfigureAwait(false); }
                    catch (Exception) { }
                    // An exception from a subscriber is caught by the outer catch, so the hub
                    // callback keeps handling later messages. Any subscribers after the one that
                    // threw are not invoked for this message.
                    MessageReceived?.Invoke(dto);
                }
                catch (Exception ex)
                {
                }
            });
            // After an automatic reconnect the connection is no longer in its earlier SignalR
            // groups, so every recorded room is joined again, one at a time.
            _hub.Reconnected += async _ =>
            {
                try
                {
                    Guid[] rooms;
                    // A copy is taken because JoinRoomAsync adds to _joined while the loop runs.
                    lock (_joined) rooms = _joined.ToArray();
                    foreach (var rid in rooms)
                    {
                        // Each room's failure is swallowed separately, so one failed rejoin does
                        // not stop the rest.
                        try { await JoinRoomAsync(rid).ConfigureAwait(false); }
                        catch (Exception e) { }
                    }
                }
                catch (Exception ex) { }
            };
        }

        private async Task WaitUntilActiveAsync(CancellationToken ct)
        {
            if (_hub is null) throw new InvalidOperationException("Hub not created");
            // StartAsync가 Connected를 보장하면 불필요하나, 서버 재시작·재연결 race 대비 짧은 폴링(최대 5초)만 유지
            for (var i = 0; i < 100; i++)
            {
                ct.ThrowIfCancellationRequested();
                if (_hub.State == HubConnectionState.Connected) return;
                // Disconnected at this point means the start failed or the link dropped, so
                // waiting longer cannot help.
                if (_hub.State == HubConnectionState.Disconnected) throw new InvalidOperationException("Hub disconnected during connect");
                await Task.Delay(50, ct).ConfigureAwait(false);
            }
            throw new TimeoutException("SignalR Hub 연결 활성화 대기 타임아웃");
        }

        public async Task DisconnectAsync(CancellationToken ct = default)
        {
            if (_hub is null) return;
            // Stop errors are swallowed. The hub object and _joined are kept, and the next
            // ConnectAsync builds a new hub because the state is Disconnected.
            try { await _hub.StopAsync(ct).ConfigureAwait(false); }
            catch (Exception ex) { }
        }

        public async ValueTask DisposeAsync()
        {
            // Set before the hub is torn down, so ConnectAsync, JoinRoomAsync and SendAsync calls
            // that check it afterwards throw. LeaveRoomAsync and DisconnectAsync return early once
            // _hub is null.
            _disposed = true; // 이후 전송 → ObjectDisposedException
            try
            {
                if (_hub is not null)
                {
                    await _hub.DisposeAsync().ConfigureAwait(false);
                    _hub = null;
                }
            }
            catch (Exception ex) { }
        }

        /// <summary>대화 방 Hub 그룹 가입</summary>
        public async Task JoinRoomAsync(Guid roomId, CancellationToken ct = default)
        {
            if (_disposed) throw new ObjectDisposedException(nameof(BatonChat));
            try
            {
                if (_hub is null) throw new InvalidOperationException("Hub not initialized");
                if (!IsConnected)
                {
                    // If a connect is in flight, join waits for it instead of failing at once; a
                    // faulted connect rethrows its exception here.
                    if (_connectTask is not null && !_connectTask.IsCompleted)
                        await _connectTask.ConfigureAwait(false);
                    if (!IsConnected)
                        throw new InvalidOperationException("Hub connection is not active");
                }
                await _hub.InvokeAsync("JoinRoom", roomId.ToString(), ct).ConfigureAwait(false);
                // The room is recorded only after the server accepted the join, so reconnects
                // rejoin only rooms that succeeded; the set ignores duplicate joins.
                lock (_joined) _joined.Add(roomId);
            }
            catch (Exception ex)
            {
                throw;
            }
        }

        public async Task LeaveRoomAsync(Guid roomId, CancellationToken ct = default)
        {
            if (_hub is null) return;
            try
            {
                if (_hub.State is not HubConnectionState.Connected)
                {
                    // No server call is made here, so the room is simply not rejoined after the
                    // next reconnect.
                    lock (_joined) _joined.Remove(roomId); // 연결 없을 때도 그룹 상태 정리
                    return;
                }
                await _hub.InvokeAsync("LeaveRoom", roomId.ToString(), ct).ConfigureAwait(false);
                lock (_joined) _joined.Remove(roomId);
            }
            catch (Exception ex) { throw; }
        }

        /// <summary>HTTP POST ChatRelay/send → 응답 Ack → 로컬 DB 반영</summary>
        public async Task SendAsync(Guid roomId, string text, string? tempId = null, CancellationToken ct = default)
        {
            if (_disposed) throw new ObjectDisposedException(nameof(BatonChat));
            try
            {
                // The "N" format gives 32 hex digits without hyphens. The same id keys the outbox
                // row, the request and the later ack.
                tempId ??= Guid.NewGuid().ToString("N");
                // A provider that returns null also falls back to the stored "LogonId", which
                // defaults to an empty string.
                string senderId = _userIdProvider?.Invoke() ?? Preferences.Get("LogonId", string.Empty);
                // The row is written before the network call, so it stays queued if the POST or
                // the ack step throws.
                await _local.EnqueueOutboxAsync(roomId, tempId, text, "text").ConfigureAwait(false);
                var body = new StringContent(JsonSerializer.Serialize(
                    new RelaySendRequest { RoomId = roomId, SenderId = senderId, Content = text, MessageType = "text", ClientTempId = tempId }, _json), Encoding.UTF8, "application/json");
                using HttpResponseMessage resp = await _http.PostAsync("ChatRelay/send", body, ct).ConfigureAwait(false);
                // A non-success status throws here, before any ack is applied to the outbox row.
                resp.EnsureSuccessStatusCode();
                // The success flag is not read. A missing body field or a null ack passes nulls
                // for messageId, serverSeq and createdAt to ApplyAckAsync.
                RelaySendAck? ack = JsonSerializer.Deserialize<RelaySendResponse>(await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false), _json)?.ack;
                await _local.ApplyAckAsync(tempId, ack?.messageId?.ToString(), ack?.serverSeq, ack?.createdAt).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                throw;
            }
        }

        #region Internal

        // SendAsync용 REST 요청 와이어 모델
        private sealed class RelaySendRequest
        {
            public string SenderId { get; set; } = string.Empty; // [필수]
            public Guid RoomId { get; set; }                     // [필수]
            public string? Content { get; set; }                 // 본문
            public string? MessageType { get; set; }             // 메시지 종류("text" 등)
            public string? ClientTempId { get; set; }            // 낙관 표시용 임시 ID
        }

        // 응답 {success, ack:{...}} 역직렬화용 와이어 모델
        private sealed class RelaySendResponse { public bool success { get; set; } public RelaySendAck? ack { get; set; } }

        /// <summary>
        /// messageId arrives as an unsigned number and is turned into a string before it is stored
        /// locally.
        /// </summary>
        private sealed class RelaySendAck { public ulong? messageId { get; set; } public long? serverSeq { get; set; } public DateTime? createdAt { get; set; } public string? clientTempId { get; set; } }

        /// <summary>
        /// Lowercase property names mirror the hub payload's field names, for example roomId or
        /// serverSeq.
        /// </summary>
        private sealed class ReceiveMessageWire
        {
            public Guid roomId { get; set; }
            public string? senderId { get; set; }
            public ulong? messageId { get; set; }
            public long? serverSeq { get; set; }
            public string? messageType { get; set; }
            public string? content { get; set; }
            public string? clientTempId { get; set; }
            public DateTime? createdAt { get; set; }
        }
        #endregion
    }
}
