using Baton.Chat.Scrolling;
using Baton.Chat.Service;
using Baton.Model;
using Baton.Realtime;
using Baton.SQLite;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;


namespace Baton.Chat;

public partial class ChattingPage : ContentPage, IQueryAttributable
{

    // 인터페이스
    private readonly ViewModels.RoomsViewModel _roomsVm;
    private readonly BatonChat _rt;
    private readonly SQLiteDbContext _local;
    private readonly HttpClient _api;
    private readonly IChatBackfillCoordinator _coordinator;
    private readonly IChatScrollController _scroll;

    // 전달값
    private Guid _roomId;
    private string _roomName;

    // 리스트
    public ObservableCollection<MessageLocal> Messages { get; } = new();
    private int _lastFirstVisibleIndex = -1;
    private long _lastFirstVisibleSeq = -1;
    private int _lastLastVisibleIndex = -1;

    // 페이지네이션
    private bool messageLoading = false;
    private bool _hasMoreOlder = true;
    private bool firstEnter = true;
    private long _minLoadedSeq = long.MaxValue;

    // 안읽은 메시지 방지
    private bool _wiredRealtime = false;
    private IDispatcherTimer _readTimer;
    private readonly TimeSpan _readHeartbeatInterval = TimeSpan.FromSeconds(3);
    private long _lastReadSentSeq = 0;
    private bool _pageActive = false;
    private bool _markReadRunning = false;

    private readonly Dictionary<Guid, bool> _gapBackfillRunning = new();

    public ChattingPage(
        ViewModels.RoomsViewModel roomsVm,
        BatonChat rt,
        SQLiteDbContext local,
        HttpClient api,
        IChatBackfillCoordinator coordinator)
    {
        InitializeComponent();
        _roomsVm = roomsVm;
        _rt = rt;
        _local = local;
        _api = api;
        _coordinator = coordinator;
#if ANDROID
        _scroll = new AndroidChatScrollController();
#else
        _scroll = new DefaultChatScrollController();
#endif

        BindingContext = this;
        Loaded += OnPageLoaded;
    }

    void IQueryAttributable.ApplyQueryAttributes(IDictionary<string, object> query)
    {
        if (query.TryGetValue("roomId", out var v) && v is Guid id) _roomId = id;
        if (query.TryGetValue("roomName", out var n) && n is string s) _roomName = s;
        Title = _roomName;
    }
    protected override void OnAppearing()
    {
        base.OnAppearing();
        _pageActive = true;
        WireRealtimeHandlerOnce_Page();
        StartReadHeartbeat();
    }
    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        _pageActive = false;
        StopReadHeartbeat();

        // Sent on leaving so the last shown message counts as read even if the heartbeat never
        // fired.
        if (Messages.Count > 0)
            _ = MarkReadAsync(Messages[^1].ServerSeq);

        // Unwired on leaving; OnAppearing rewires, and the _wiredRealtime flag keeps it to a
        // single subscription.
        UnwireRealtimeHandler_Page();
    }
    private async void OnPageLoaded(object sender, EventArgs e)
    {
        _scroll.Initialize(MessagesView, Messages);
        // 1. 로컬 DB에서 최신 메시지 30개 로드 및 UI 표시 (Task.Run 없이 바로 실행)
        var latest = await _local.GetRoomMessagesAsync(_roomId, take: 30);
        var me = Preferences.Get("LogonId", string.Empty);
        ApplyPresentationFlags(latest, me);
        Messages.Clear();
        foreach (var m in latest) Messages.Add(m);

        if (Messages.Count > 0)
        {
            _minLoadedSeq = Messages[0].ServerSeq; // 현재 표시된 메시지 중 가장 작은 번호
            await MarkReadAsync(Messages[^1].ServerSeq);
        }

        // 2. 실시간 연결 (await)
        // Without a connection or join the page keeps the stored messages and the backfill below.
        try
        {
            if (!_rt.IsConnected)
                await _rt.ConnectAsync($"{new Uri(_api.BaseAddress!, "chatHub")}");

            await _rt.JoinRoomAsync(_roomId);
        }
        catch (Exception) { /* ignore */ }

        // Safe to call again after OnAppearing because of the _wiredRealtime guard.
        WireRealtimeHandlerOnce_Page();

        _ = Task.Run(async () =>
        {
            try
            {
                var cursor = await _local.GetOrCreateCursorAsync(_roomId).ConfigureAwait(false);

                var rooms = await _local.GetRoomsOrderedAsync(size: 100).ConfigureAwait(false);
                var room = rooms.FirstOrDefault(x => x.RoomId == _roomId);
                // Server backfill runs only when the room list shows messages past the local sync
                // cursor.
                if (room != null && room.LastServerSeq > cursor.LastSyncServerSeq)
                {
                    var me = Preferences.Get("LogonId", string.Empty);
                    await _coordinator.InitializeForUserAsync(me);
                    await _coordinator.EnsureRoomBackfillAsync(_roomId, room.LastServerSeq);

                    await MainThread.InvokeOnMainThreadAsync(async () =>
                    {
                        try
                        {
                            // Reloads a larger window of 60 after backfill, replacing the first 30
                            // shown.
                            var latest = await _local.GetRoomMessagesAsync(_roomId, take: 60);
                            ApplyPresentationFlags(latest, me);
                            Messages.Clear();
                            foreach (var m in latest) Messages.Add(m);

                            if (Messages.Count > 0)
                            {
                                _minLoadedSeq = Messages[0].ServerSeq;
                                await MarkReadAsync(Messages[^1].ServerSeq);
                            }
                        }
                        catch (Exception) { /* ignore */ }
                    });
                }
            }
            catch (Exception) { /* ignore */ }
        });

        // Set once the first load and join finish; the background backfill may still be running.
        firstEnter = false;
    }

    private async Task EnsureGapBackfillAsync(Guid roomId, long targetServerSeq)
    {
        if (targetServerSeq <= 0) return;

        lock (_gapBackfillRunning)
        {
            if (_gapBackfillRunning.TryGetValue(roomId, out var running) && running)
                return;

            _gapBackfillRunning[roomId] = true;
        }

        try
        {
            var cursor = await _local.GetOrCreateCursorAsync(roomId).ConfigureAwait(false);
            // A target of LastSyncServerSeq + 1 is the next expected message and needs no
            // backfill; only a jump past it (cursor 10, incoming 13) triggers a server fill for
            // the missing sequence numbers.
            if (targetServerSeq <= cursor.LastSyncServerSeq + 1)
                return; // 이미 연속임(갭 없음)

            var me = Preferences.Get("LogonId", string.Empty);
            var backFill = new BackFill(_api, _local, me);

            await backFill.BackfillRoomIfNeededAsync(roomId, serverLastSeq: targetServerSeq, take: 200).ConfigureAwait(false);

            await MainThread.InvokeOnMainThreadAsync(async () =>
            {
                try
                {
                    var latest = await _local.GetRoomMessagesAsync(roomId, take: 120);
                    ApplyPresentationFlags(latest, me);
                    // The list is rebuilt from the local store rather than merged, so backfilled
                    // rows land in order and date headers are recomputed across the whole window.
                    Messages.Clear();
                    foreach (var m in latest) Messages.Add(m);
                    if (Messages.Count > 0)
                        _minLoadedSeq = Messages[0].ServerSeq;
                }
                catch (Exception) { /* ignore */ }
            });
        }
        catch (Exception) { /* ignore */ }
        finally
        {
            // Cleared in finally so an exception or early return never leaves the room marked as
            // running and blocking every later backfill.
            lock (_gapBackfillRunning)
            {
                _gapBackfillRunning[roomId] = false;
            }
        }
    }

    private async Task MarkReadAsync(long seq)
    {
        // Read positions only move forward: zero, negative or already-sent sequence numbers are
        // dropped, so the heartbeat, scroll and send paths can all call this freely.
        if (seq <= 0) return;
        if (seq <= _lastReadSentSeq) return;

        // Overlapping calls are dropped, not queued; the three-second heartbeat re-sends the
        // latest position afterwards.
        if (_markReadRunning) return;
        _markReadRunning = true;
        try
        {
            await _local.UpdateReadCursorAsync(_roomId, seq);
            var me = Preferences.Get("LogonId", string.Empty);
            var body = JsonSerializer.Serialize(new { roomId = _roomId, userId = me, lastReadServerSeq = seq });
            var content = new StringContent(body, System.Text.Encoding.UTF8, "application/json");
            var resp = await _api.PostAsync("/ChatRelay/read", content);
            resp.EnsureSuccessStatusCode();

            // Recorded only after the server accepted the post, so a failed request is retried on
            // the next tick.
            _lastReadSentSeq = seq;
            _ = Task.Run(async () =>
            {
                try
                {
                    await _roomsVm.RefreshOneRoomAsync(_roomId);
                }
                catch (Exception) { /* ignore */ }
            });
        }
        catch (Exception) { /* ignore */ }
        finally
        {
            _markReadRunning = false;
        }
    }
    private void StartReadHeartbeat()
    {
        if (_readTimer != null) return;

        _readTimer = Dispatcher.CreateTimer();
        _readTimer.Interval = _readHeartbeatInterval;
        _readTimer.Tick += ReadTimer_Tick;
        _readTimer.Start();
    }

    private void StopReadHeartbeat()
    {
        if (_readTimer == null) return;

        _readTimer.Stop();
        _readTimer.Tick -= ReadTimer_Tick;
        _readTimer = null;
    }

    private void ReadTimer_Tick(object sender, EventArgs e)
    {
        if (!_pageActive) return;
        if (Messages.Count == 0) return;

        // 무조건 최신 메시지 기준
        var lastSeq = Messages[^1].ServerSeq;

        _ = MarkReadAsync(lastSeq);
    }
    private void AfterMessageAdded()
    {
    }
    private async void OnSendClicked(object sender, EventArgs e)
    {
        var text = MessageEntry.Text?.Trim();
        if (string.IsNullOrEmpty(text)) return;

        try
        {
            await _rt.SendAsync(_roomId, text);
        }
        catch (Exception ex)
        {
            await DisplayAlert("오류", "메시지 전송 실패: " + ex.Message, "확인");
            return;
        }
        MessageEntry.Text = string.Empty;

        if (Messages.Count > 0)
            await MarkReadAsync(Messages[^1].ServerSeq);
    }

    private bool IsAtBottom()
    {
        return _scroll.IsAtBottom(_lastLastVisibleIndex, Messages.Count);
    }

    private void ShowNewMessageBanner(MessageLocal m)
    {
        var text = m.Content ?? string.Empty;
        text = text.Replace("\r", " ").Replace("\n", " ").Trim();
        if (text.Length > 50) text = text.Substring(0, 50) + "…";

        NewMsgText.Text = text.Length == 0 ? "새 메시지" : text;

        if (!NewMsgBanner.IsVisible) NewMsgBanner.IsVisible = true;
    }

    private void HideNewMessageBanner()
    {
        NewMsgBanner.IsVisible = false;
        NewMsgText.Text = string.Empty;
    }

    private async void OnScrollToBottomClicked(object sender, EventArgs e)
    {
        if (Messages.Count == 0) return;

        HideNewMessageBanner();
        _scroll.ScrollToBottom(Messages[^1]);
        await MarkReadAsync(Messages[^1].ServerSeq);
    }

    private async void OnMessagesScrolled(object sender, ItemsViewScrolledEventArgs e)
    {
        // Scroll events fired while the first load is filling the list are ignored so they do not
        // trigger paging or read marks.
        if (firstEnter == true) return;

        // The sticky header shows the date of the message now at the top of the view.
        if (e.FirstVisibleItemIndex >= 0 && e.FirstVisibleItemIndex < Messages.Count)
            UpdateStickyHeader(Messages[e.FirstVisibleItemIndex].CreatedAt);
        else
            HideStickyHeader();

        _lastFirstVisibleIndex = e.FirstVisibleItemIndex;
        _lastLastVisibleIndex = e.LastVisibleItemIndex;
        if (_lastFirstVisibleIndex >= 0 && _lastFirstVisibleIndex < Messages.Count)
            _lastFirstVisibleSeq = Messages[_lastFirstVisibleIndex].ServerSeq; // 위치보존

        if (IsAtBottom())
        {
            if (NewMsgBanner.IsVisible) HideNewMessageBanner();

            if (Messages.Count > 0)
                _ = MarkReadAsync(Messages[^1].ServerSeq);
        }

        // 맨 위에 가까워지면 이전 로드
        if (e.FirstVisibleItemIndex == 0 && e.VerticalDelta < 0
            && _hasMoreOlder && !messageLoading)
        {
            await LoadOlderWithAnchorAsync(_minLoadedSeq);
        }
    }

    private async Task<int> LoadOlderBeforeAsync(long beforeSeq)
    {
        // The sequence is narrowed to int for the query; values above int.MaxValue would wrap.
        var older = await _local.GetRoomMessagesAsync(_roomId, beforeServerSeq: (int)beforeSeq, take: 15);
        if (older.Count == 0)
        {
            _hasMoreOlder = false;
            return 0;
        }
        // Older rows come ascending, so the first one is the new lower bound for the next page.
        _minLoadedSeq = older[0].ServerSeq;
        var me = Preferences.Get("LogonId", string.Empty);
        ApplyPresentationFlags(older, me);

        // Inserted back to front at index 0 so the final order stays ascending.
        for (int i = older.Count - 1; i >= 0; i--)
            Messages.Insert(0, older[i]);

        return older.Count;
    }

    private async Task LoadOlderWithAnchorAsync(long minSeq)
    {
        if (messageLoading) return;
        messageLoading = true;

        try
        {
            // Clamped so an unset index of -1 becomes 0; on an empty list the upper bound is -1
            // and the anchor becomes null.
            var anchorIndex = Math.Clamp(_lastFirstVisibleIndex, 0, Messages.Count - 1);

            // delta 계산용 anchor 아이템을 '삽입 전'에 잡아둔다
            var anchorItem = (anchorIndex >= 0 && anchorIndex < Messages.Count) ? Messages[anchorIndex] : null;

            _scroll.BeforeInsertOlder(anchorIndex);
            var inserted = await LoadOlderBeforeAsync(minSeq);
            // An empty page means local history is exhausted; the scroll controller is told to
            // drop its saved position.
            if (inserted == 0)
            {
                _scroll.CancelInsertOlder();
                _hasMoreOlder = false;
                return;
            }
         _scroll.AfterInsertOlder(anchorIndex, inserted, anchorItem);
        }
        catch (Exception) { _scroll.CancelInsertOlder(); }
        finally { messageLoading = false; }
    }

    private static void ApplyPresentationFlags(IList<MessageLocal> list, string myId)
    {
        // -1 cannot match any yyyymmdd key, so the first message always gets a header.
        int lastDateKey = -1;
        var kr = CultureInfo.GetCultureInfo("ko-KR");

        for (int i = 0; i < list.Count; i++)
        {
            var m = list[i];

            // IsMine
            m.IsMine = string.Equals(m.SenderId, myId, StringComparison.OrdinalIgnoreCase);

            // 날짜 헤더
            int key = (m.CreatedAt.Year * 10000) + (m.CreatedAt.Month * 100) + m.CreatedAt.Day;
            bool show = key != lastDateKey;
            m.ShowDateHeader = show;

            if (show)
            {
                var dow = kr.DateTimeFormat.GetDayName(m.CreatedAt.DayOfWeek);
                // Only the first character of the Korean day name is shown, e.g. a Tuesday gives
                // 2024.03.05(화).
                m.DateHeaderText = $"{m.CreatedAt:yyyy.MM.dd}({dow[0]})";
                lastDateKey = key;
            }
            else
            {
                m.DateHeaderText = null;
            }
        }
    }

    private void UpdateStickyHeader(DateTime dt)
    {
        var kr = CultureInfo.GetCultureInfo("ko-KR");
        var dow = kr.DateTimeFormat.GetDayName(dt.DayOfWeek)[0];
        StickyHeaderText.Text = $"{dt:yyyy.MM.dd}({dow})";
        StickyHeader.IsVisible = true;
    }
    private void HideStickyHeader() => StickyHeader.IsVisible = false;

    private void WireRealtimeHandlerOnce_Page()
    {
        if (_wiredRealtime) return;
        _rt.MessageReceived += OnRtMessageReceived;
        _wiredRealtime = true;
    }
    private void UnwireRealtimeHandler_Page()
    {
        if (!_wiredRealtime) return;
        _rt.MessageReceived -= OnRtMessageReceived;
        _wiredRealtime = false;
    }
    private void OnRtMessageReceived(ReceiveMessageDto dto)
    {
        if (dto.RoomId != _roomId) return;

        if (dto.ServerSeq > 0)
        {
            _ = Task.Run(async () =>
            {
                try
                {
                    var cursor = await _local.GetOrCreateCursorAsync(dto.RoomId).ConfigureAwait(false);
                    if (dto.ServerSeq > cursor.LastSyncServerSeq + 1)
                    {
                        await EnsureGapBackfillAsync(dto.RoomId, dto.ServerSeq).ConfigureAwait(false);
                    }
                }
                catch (Exception) { /* ignore */ }
            });
        }
        // Messages without a server time are stamped with device local time, which then drives
        // their date header and clock label.
        var when = dto.CreatedAt ?? DateTime.Now;

        // IsMine 계산을 UI 스레드 밖에서
        var me = Preferences.Get("LogonId", string.Empty);

        Application.Current?.Dispatcher.Dispatch(async () =>
        {
            // 중복 방지
            if (dto.ServerSeq > 0 && Messages.Any(x => x.ServerSeq == dto.ServerSeq))
                return;

            // 마지막 메시지(로컬 스냅 기준)
            var lastIndex = Messages.Count;
            var last = lastIndex > 0 ? Messages[^1] : null;
            int lastKey = last == null
                ? -1
                : (last.CreatedAt.Year * 10000) + (last.CreatedAt.Month * 100) + last.CreatedAt.Day;

            var vm = new MessageLocal
            {
                MessageIdStr = dto.MessageId,
                RoomId = dto.RoomId,
                ServerSeq = dto.ServerSeq,
                SenderId = dto.SenderId ?? string.Empty,
                MessageType = dto.MessageType ?? "text",
                Content = dto.Content,
                ClientTempId = dto.ClientTempId,
                CreatedAt = when,
                LocalState = LocalMessageState.Synced
            };

            // IsMine (bg 결과 사용)
            vm.IsMine = string.Equals(vm.SenderId, me, StringComparison.OrdinalIgnoreCase);

            // 날짜 헤더: 직전 메시지 기준으로 결정(이게 핵심!)
            int key = (vm.CreatedAt.Year * 10000) + (vm.CreatedAt.Month * 100) + vm.CreatedAt.Day;
            // Compared with the last item in the list only, so an out-of-order arrival on an
            // earlier day still gets a header if it differs from its neighbour.
            if (key != lastKey)
            {
                vm.ShowDateHeader = true;
                var kr = CultureInfo.GetCultureInfo("ko-KR");
                var dow = kr.DateTimeFormat.GetDayName(vm.CreatedAt.DayOfWeek);
                vm.DateHeaderText = $"{vm.CreatedAt:yyyy.MM.dd}({dow[0]})";
            }

            // Bottom state is taken before Add; afterwards the count grows and the last visible
            // index would no longer match it.
            var wasAtBottom = IsAtBottom();

            Messages.Add(vm);
            AfterMessageAdded();

            if (lastIndex == 0)
            {
                _scroll.ScrollToBottom(vm);
                _ = MarkReadAsync(vm.ServerSeq);
                return;
            }

            if (wasAtBottom)
            {
                _scroll.AppendNewMessageAdjust(vm, wasAtBottom: true);
                _ = MarkReadAsync(vm.ServerSeq);
                if (NewMsgBanner.IsVisible) HideNewMessageBanner(); // 배너 숨김
            }
            else
            {
                // 내가 위에서 보고 있으면 배너 표시
                ShowNewMessageBanner(vm);
            }

            // When the page is active this sends the read position even while the banner is
            // showing; MarkReadAsync drops the duplicate calls made above.
            if (_pageActive)
                _ = MarkReadAsync(vm.ServerSeq);
        });
    }
}
