using Baton.Chat.DTO;
using Baton.Realtime;
using Baton.SQLite;
using System.Collections.ObjectModel;

namespace Baton.ViewModels;

public sealed class TalkViewModel : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
{
    private readonly SQLiteDbContext _local;
    private readonly BatonChat _rt;
    private readonly HttpClient _api;
    private readonly RoomsViewModel _roomsVm;

    /// <summary>
    /// Holds EnterAsync to one run at a time. Its finally releases only after WaitAsync succeeded,
    /// because a cancelled wait throws before the try.
    /// </summary>
    private readonly SemaphoreSlim _enterGate = new(1, 1);
    //EnterAsync마다 리샌드(Linked CTS)하고, 화면 나갈 때 Cancel만 호출. 이렇게 해야 쌓이지 않아.
    public Guid RoomId { get; private set; }
    private bool _isBusy;
    private CancellationTokenSource? _enterCts;
    private bool _wiredMessageHandler;

    public bool IsBusy
    {
        get => _isBusy;
        set => SetProperty(ref _isBusy, value);
    }
    public ObservableCollection<MessageLocal> Messages { get; } = new();
    // 날짜별 헤더를 가진 그룹 컬렉션(UI는 이걸 바인딩)
    public ObservableCollection<MessageGroupVM> Groups { get; } = new();
    private readonly Dictionary<DateOnly, MessageGroupVM> _groupMap = new();

    // 더 위로 로딩(페이징) 상태
    private long? _oldestLoadedSeq;
    public bool HasMoreOlder { get; private set; } = true;

    public TalkViewModel(SQLiteDbContext local, BatonChat rt, HttpClient api, RoomsViewModel roomsVm)
    {
        try
        {
            _local = local;       // 의존성 바인딩 (Nullable risk CS8618 방지를 위해 할당)
            _rt = rt;             // 의존성 바인딩
            _api = api;           // 필요 시 REST 보조
            _roomsVm = roomsVm;
                                 // ⚠️ MessageReceived 핸들러는 여기서 연결하지 않음
        }
        catch (Exception ex)
        {
            throw;
        }
    }

    /// <summary>
    /// 방에 진입할 때 호출:
    /// 1) 로컬 최근 N개 DB에서 채우기
    /// 2) 서버 SignalR 연결 보장 + JoinRoom
    /// 3) REST 델타로 공백 메우고 로컬에 저장 + 화면에 Append
    /// 4) (이 메서드 호출 시점에) MessageReceived 핸들러를 한 번만 연결
    /// </summary>

    public async Task EnterAsync(Guid roomId, CancellationToken ct = default)
    {
        // 이전 작업 취소 + 새 CTS (Linked로 상위 토큰까지 연결)
        _enterCts?.Cancel();
        // Cancelling the previous source first stops an earlier EnterAsync that is still running;
        // disposing it drops its link to the earlier caller's token. The new source is linked so
        // that either the caller's token or Leave can stop this run.
        _enterCts?.Dispose();
        _enterCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var token = _enterCts.Token;

        // 재진입 여부와 무관하게 즉시 중복 방지(게이트만 사용)
        await _enterGate.WaitAsync(token).ConfigureAwait(false);

        // RoomId is set before the realtime handler is wired, so OnMessageReceivedRealtime filters
        // against the room now being entered.
        IsBusy = true;
        RoomId = roomId;
        try
        {
            // 1) 로컬 캐시 채우기
            await LoadRecentFromLocalAsync(roomId, 30, token).ConfigureAwait(false);

            // The handler is wired before the join, so a message sent while the delta below is
            // fetched is shown even when the delta's snapshot predates it.
            WireRealtimeHandlerOnce();

            // 2) 서버 연결/JoinRoom
            await EnsureRealtimeConnectedAsync(token).ConfigureAwait(false);
            // The join happens before the delta fetch, which leaves no gap between the REST
            // snapshot and live delivery. A message can arrive both ways; the realtime handler
            // skips a ServerSeq its group already holds, and so does the delta.
            await JoinRoomInternalAsync(roomId, token).ConfigureAwait(false);

            // 3) 델타: 마지막 본 시퀀스 이후 REST로 보충
            await FetchAndApplyDeltaAsync(roomId, token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // 방 이동 등으로 취소된 경우는 조용히 종료
        }
        catch (Exception ex)
        {
            throw;
        }
        finally
        {
            IsBusy = false;
            _enterGate.Release();   // ★ 항상 한 번만 해제
        }
    }

    private async Task LoadRecentFromLocalAsync(Guid roomId, int pageSize, CancellationToken ct)
    {
        var recent = await _local.GetRecentMessagesAsync(roomId, pageSize)
                                 .ConfigureAwait(false);   // ConfigureAwait 적용

        // OnUI only queues the rebuild when a dispatcher exists, so _oldestLoadedSeq below can be
        // set before the groups are actually filled.
        OnUI(() =>
        {
            try
            {
                Groups.Clear();
                _groupMap.Clear();

                foreach (var m in recent)
                {
                    var g = GetOrAddGroup(DateOnly.FromDateTime(m.CreatedAt)); // DateOnly
                    g.Add(m);
                }
            }
            catch (Exception ex)
            {
            }
        });

        // This assumes the local query returns messages oldest first. For an empty room it stays
        // null, and LoadOlderAsync then tries to recover the boundary from Groups. Paging starts
        // again for the room now entered.
        _oldestLoadedSeq = recent.FirstOrDefault()?.ServerSeq;
        HasMoreOlder = true;
    }


    private async Task EnsureRealtimeConnectedAsync(CancellationToken ct)
    {
        if (_rt.IsConnected) return;

        var url = new Uri(_api.BaseAddress!, "chatHub").ToString();
        await _rt.ConnectAsync(url, ct).ConfigureAwait(false);
    }

    private async Task JoinRoomInternalAsync(Guid roomId, CancellationToken ct)
    {
        await _rt.JoinRoomAsync(roomId, ct).ConfigureAwait(false);
    }

    public async Task FetchAndApplyDeltaAsync(Guid roomId, CancellationToken ct)
    {
        // 1) 로컬 커서: 마지막으로 본 server_seq
        var cur = await _local.GetOrCreateCursorAsync(roomId).ConfigureAwait(false);

        // 2) REST 델타 호출 (after보다 큰 seq)
        //    예: GET {ApiBase}/ChatRelay/delta?roomId=&after=123
        var url = $"ChatRelay/delta?roomId={roomId}&after={cur.LastSyncServerSeq}";
        using var res = await _api.GetAsync(url, ct).ConfigureAwait(false);
        // A failed status ends the delta quietly, so the screen keeps only cached and live
        // messages.
        if (!res.IsSuccessStatusCode) return;

        var json = await res.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        var opts = new System.Text.Json.JsonSerializerOptions(System.Text.Json.JsonSerializerDefaults.Web)
        {
            PropertyNameCaseInsensitive = true
        };

        // ① 서버가 내려주는 InternalMessage 포맷으로 역직렬화
        var dto = System.Text.Json.JsonSerializer.Deserialize<InternalDeltaResult>(json, opts);

        // ② 클라 로컬 저장용 Delta 포맷으로 변환
        var mapped = (dto?.Messages ?? new())
            .Select(m => new DeltaMessageDto
            {
                RoomId = m.RoomId,
                MessageId = m.MessageId?.ToString(), // ulong -> string
                SenderId = m.SenderId,
                ServerSeq = m.ServerSeq,
                MessageType = m.MessageType ?? "text",
                Content = m.Content,
                ClientTempId = m.ClientTempId,
                CreatedAt = m.CreatedAt,
                EditedAt = m.EditedAt,
                DeletedAt = m.DeletedAt
            })
            .ToList();

        // With nothing new there is nothing to store and nothing to show, and ordered.First()
        // below would throw on an empty list.
        if (mapped.Count == 0) return;

        // 3) 로컬 저장 (멱등)
        await _local.UpsertDeltaBatchAsync(mapped).ConfigureAwait(false);

        // 4) 화면에 합치기
        var ordered = mapped.OrderBy(x => x.ServerSeq).ToList(); // 오름차순

        OnUI(() =>
        {
            try
            {
                foreach (var dtoMsg in ordered)
                {
                    var row = new MessageLocal
                    {
                        MessageIdStr = dtoMsg.MessageId,
                        RoomId = dtoMsg.RoomId,
                        ServerSeq = dtoMsg.ServerSeq,
                        SenderId = dtoMsg.SenderId ?? string.Empty,
                        MessageType = dtoMsg.MessageType ?? "text",
                        Content = dtoMsg.Content,
                        ClientTempId = dtoMsg.ClientTempId,
                        CreatedAt = dtoMsg.CreatedAt,
                        EditedAt = dtoMsg.EditedAt,
                        DeletedAt = dtoMsg.DeletedAt,
                    };

                    // 날짜 그룹에 넣기(실시간 수신은 별도 핸들러에서)
                    var g = GetOrAddGroup(DateOnly.FromDateTime(row.CreatedAt));
                    // A live copy that arrived during the fetch is kept, and a delta row goes in
                    // before any newer live message, so the group stays in sequence order. The
                    // local cache page loaded earlier is expected to end before the cursor.
                    if (g.Any(x => x.ServerSeq == row.ServerSeq)) continue;
                    var at = g.Count;
                    while (at > 0 && g[at - 1].ServerSeq > row.ServerSeq) at--;
                    g.Insert(at, row);
                }

                // oldest 경계 갱신
                _oldestLoadedSeq ??= ordered.First().ServerSeq;
            }
            catch (Exception ex)
            {
            }
        });
    }


    /// <summary>
    /// A second subscription would add every live message twice. Leave resets the flag so that the
    /// next EnterAsync can subscribe again.
    /// </summary>
    public void WireRealtimeHandlerOnce()
    {
        if (_wiredMessageHandler) return;

        _rt.MessageReceived += OnMessageReceivedRealtime;
        _wiredMessageHandler = true;
    }

    private void OnMessageReceivedRealtime(ReceiveMessageDto dto)
    {
        try
        {
            // 현재 방 메시지가 아니면 무시
            if (dto.RoomId != this.RoomId) return;

            // A missing timestamp falls back to the device's local clock, which only decides which
            // day group the message joins.
            var local = dto.CreatedAt ?? DateTime.Now;

            OnUI(() =>
            {
                try
                {
                    // ① 해당 날짜 그룹 잡기(없으면 생성, 날짜순으로 Groups에 끼워넣기)
                    var group = GetOrAddGroup(DateOnly.FromDateTime(local));

                    // ② 같은 ServerSeq가 없을 때만 그룹 끝에 추가
                    bool exists = group.Any(x => x.ServerSeq == dto.ServerSeq);
                    if (!exists)
                    {
                        group.Add(new MessageLocal
                        {
                            MessageIdStr = dto.MessageId,
                            RoomId = dto.RoomId,
                            ServerSeq = dto.ServerSeq,
                            SenderId = dto.SenderId ?? string.Empty,
                            MessageType = dto.MessageType ?? "text",
                            Content = dto.Content,
                            ClientTempId = dto.ClientTempId,
                            CreatedAt = local
                        });
                    }
                }
                catch (Exception)
                {
                }
            });
        }
        catch (Exception ex)
        {
        }
    }

    /// <summary>
    /// Group and collection changes must happen on the UI thread, because bound
    /// ObservableCollections raise change events to the views.
    /// </summary>
    private static void OnUI(Action action)
    {
        var dispatcher = Microsoft.Maui.Controls.Application.Current?.Dispatcher;
        if (dispatcher == null)
        {
            // 디스패처가 없으면 바로 실행
            action();
            return;
        }
        dispatcher.Dispatch(action);
    }

    public void Leave()
    {
        try
        {
            _enterCts?.Cancel();
            // 핸들러 해제는 선택: 화면 생존/재진입을 어떻게 설계하느냐에 따라 결정
            if (_wiredMessageHandler)
            {
                _rt.MessageReceived -= OnMessageReceivedRealtime;
                _wiredMessageHandler = false;
            }
        }
        catch (Exception ex)
        {
        }
    }


    /// <summary>
    /// 더 위로(이전 시점) 불러오기.
    /// 규칙: 가장 오래된 시퀀스 이전 구간을 take개까지 로컬에서 조회. UI는 그룹 맨 위에 삽입(Insert 0).
    /// </summary>
    public async Task<int> LoadOlderAsync(int take = 30)
    {
        try
        {
            // 0) 시작 경계 준비
            if (_oldestLoadedSeq == null)
            {
                var firstGroup = Groups.FirstOrDefault();
                // Groups are sorted by date and older items go in at index 0, so the first item of
                // the first group is the oldest one shown.
                var firstItem = firstGroup?.FirstOrDefault(); // 그룹 내 가장 오래된(최상단) 메시지
                if (firstItem == null) return 0;
                _oldestLoadedSeq = firstItem.ServerSeq;
            }

            // ⚠️ 로딩 중이거나 더 없으면 0을 리턴함
            if (IsLoadingOlder || !HasMoreOlder || _oldestLoadedSeq == null)
                return 0;

            // IsLoadingOlder is set after the first await-free checks. Two calls made before this
            // line can still both pass the guard.
            IsLoadingOlder = true;

            try
            {
                // 1) 로컬 DB에서 더 이전 구간 조회
                var older = await _local.GetRecentMessagesAsync(RoomId, take, beforeServerSeq: _oldestLoadedSeq.Value)
                                        .ConfigureAwait(false);

                if (older.Count == 0)
                {
                    HasMoreOlder = false;
                    return 0;
                }

                // 2) UI에 그룹 규칙대로 삽입(날짜별로, 그룹 '맨 위'에 꽂기)
                OnUI(() =>
                {
                    try
                    {
                        // This walks backwards and inserts each item at index 0. For a page
                        // [s1,s2,s3] it inserts s3, then s2, then s1, so the group ends up in
                        // ascending order.
                        for (int i = older.Count - 1; i >= 0; i--) // 오래된 게 앞이 오도록
                        {
                            var m = older[i];
                            var g = GetOrAddGroup(DateOnly.FromDateTime(m.CreatedAt), insertAtTopIfNew: true);
                            g.Insert(0, m);
                        }
                    }
                    catch (Exception ex)
                    {
                    }
                });

                // 3) 경계/종료조건 갱신 — 반드시 원래 시퀀스 저장
                _oldestLoadedSeq = older.First().ServerSeq;
                // A short page means the local store has no more, so paging stops. A page of
                // exactly take rows allows one more call, which then returns 0.
                HasMoreOlder = older.Count == take;

                return older.Count;
            }
            finally
            {
                IsLoadingOlder = false;
            }
        }
        catch (Exception ex)
        {
            return 0;
        }
    }

    public async Task SendAsync(string text, CancellationToken ct = default)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(text)) return;

            // Realtime 전송 → 서버가 Echo로 돌려주면 핸들러에서 반영
            await _rt.SendAsync(RoomId, text, null, ct).ConfigureAwait(false);

            // ⚠️ 낙관적 로컬 추가나 로컬 DB 저장은 여기서 하지 않음
        }
        catch (Exception ex)
        {
            throw;
        }
    }


    // ★ 읽음커서 업데이트 경로를 명확히 통합
    public async Task MarkReadAsync(long lastVisibleServerSeq, string userId, CancellationToken ct = default)
    {
        try
        {
            // 로컬 커서 저장
            await _local.UpdateReadCursorAsync(RoomId, lastVisibleServerSeq).ConfigureAwait(false);

            // 서버에도 커서 업데이트
            var payload = new { roomId = RoomId, userId = userId, lastReadServerSeq = lastVisibleServerSeq };
            var json = System.Text.Json.JsonSerializer.Serialize(payload);
            using var content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");
            using var res = await _api.PostAsync("ChatRelay/read", content, ct).ConfigureAwait(false);
            res.EnsureSuccessStatusCode();

            // The room list refresh is started without awaiting, so MarkReadAsync returns without
            // waiting for that list to update.
            _ = Task.Run(async () =>
            {
                try
                {
                    await _roomsVm.RefreshOneRoomAsync(RoomId);
                }
                catch (Exception ex)
                {
                }
            });
        }
        catch (Exception ex)
        {
            throw;
        }
    }

    public bool IsLoadingOlder { get; private set; }
    private MessageGroupVM GetOrAddGroup(DateOnly d, bool insertAtTopIfNew = false)
    {
        try
        {
            if (_groupMap.TryGetValue(d, out var g)) return g;

            g = new MessageGroupVM(d);
            int idx = 0;
            while (idx < Groups.Count && Groups[idx].Date < d) idx++;

            // Both branches insert at idx, so the flag has no effect on the position.
            if (insertAtTopIfNew && idx == 0)
                Groups.Insert(0, g);
            else
                Groups.Insert(idx, g);

            _groupMap[d] = g;
            return g;
        }
        catch (Exception ex)
        {
            throw;
        }
    }
    // 그룹을 Date 키로 묶어 제어 (헤더에 표시할 날짜만 노출)
    // UI 협업을 위한 컬렉션 확장
    public sealed class MessageGroupVM : ObservableCollection<MessageLocal>
    {
        public DateOnly Date { get; }
        /// <summary>
        /// The weekday comes from ddd, which follows the current culture.
        /// </summary>
        public string Header => Date.ToDateTime(TimeOnly.MinValue).ToString("yyyy.MM.dd (ddd)");

        public MessageGroupVM(DateOnly date)
        {
            Date = date;
        }
    }
}
