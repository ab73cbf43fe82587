using System.Collections.ObjectModel;
using System.Text.Json;
using Baton.Chat.DTO;
using Baton.Chat.Service;
using Baton.Realtime;
using Baton.SQLite;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Baton.ViewModels
{
    /// <summary>
    /// The user's chat rooms, shared by the room list, the chat page and TalkViewModel. Pages come
    /// from the relay and are kept in the local store; live messages keep the list current.
    /// Rooms changes only on the main thread.
    /// </summary>
    public class RoomsViewModel : ObservableObject
    {
        private const int PageSize = 20;

        private readonly HttpClient _http;
        private readonly SQLiteDbContext _local;
        private readonly BatonChat _rt;
        private readonly IChatBackfillCoordinator _coordinator;
        private readonly JsonSerializerOptions _json = new(JsonSerializerDefaults.Web) { PropertyNameCaseInsensitive = true };

        private int _page;
        private bool _hasMore = true;
        private bool _wiredRealtime;
        private readonly SemaphoreSlim _loadGate = new(1, 1);

        public ObservableCollection<RoomLocal> Rooms { get; } = new();

        public RoomsViewModel(HttpClient http, SQLiteDbContext local, BatonChat rt, IChatBackfillCoordinator coordinator)
        {
            _http = http;
            _local = local;
            _rt = rt;
            _coordinator = coordinator;
        }

        private static string Me => Preferences.Get("LogonId", string.Empty);

        /// <summary>Loads page 1 of the user's rooms from the relay and shows it in place of the list.</summary>
        public async Task LoadFirstPageAsync()
        {
            await _loadGate.WaitAsync();
            try
            {
                var rooms = await FetchPageAsync(1);
                _page = 1;
                _hasMore = rooms.Count == PageSize;
                await OnMainAsync(() =>
                {
                    Rooms.Clear();
                    foreach (var r in rooms) Rooms.Add(r);
                });
            }
            finally { _loadGate.Release(); }
        }

        /// <summary>Appends the next page, until a short page has shown there is no more.</summary>
        public async Task LoadNextPageAsync()
        {
            if (!_hasMore) return;
            await _loadGate.WaitAsync();
            try
            {
                if (!_hasMore) return;
                var rooms = await FetchPageAsync(_page + 1);
                _page++;
                _hasMore = rooms.Count == PageSize;
                await OnMainAsync(() =>
                {
                    foreach (var r in rooms.Where(r => Rooms.All(x => x.RoomId != r.RoomId)))
                        Rooms.Add(r);
                });
            }
            finally { _loadGate.Release(); }
        }

        private async Task<List<RoomLocal>> FetchPageAsync(int page)
        {
            var url = $"ChatRelay/rooms?userId={Uri.EscapeDataString(Me)}&page={page}&size={PageSize}";
            using var res = await _http.GetAsync(url).ConfigureAwait(false);
            res.EnsureSuccessStatusCode();
            var body = await res.Content.ReadAsStringAsync().ConfigureAwait(false);
            var items = JsonSerializer.Deserialize<List<RelayRoomListItem>>(body, _json) ?? new();

            var result = new List<RoomLocal>(items.Count);
            foreach (var it in items)
            {
                var room = new RoomLocal
                {
                    RoomId = it.RoomId,
                    RoomType = it.RoomType,
                    Name = it.Name,
                    LastServerSeq = it.LastServerSeq,
                    LastMessageTs = it.LastMessageTs,
                    LastMessagePreview = it.LastMessagePreview
                };
                await _local.UpsertRoomAsync(room).ConfigureAwait(false);
                room.Name = await DisplayNameAsync(room).ConfigureAwait(false);
                room.UnreadCount = it.UnreadCount;
                result.Add(room);
            }
            return result;
        }

        private async Task<string?> DisplayNameAsync(RoomLocal room)
        {
            var peer = await _local.ResolveDmPeerDisplayNameAsync(room.RoomId, Me).ConfigureAwait(false);
            return string.IsNullOrWhiteSpace(peer) ? room.Name : peer;
        }

        /// <summary>
        /// Connects the hub, joins the rooms on the list and, once, follows their live messages.
        /// </summary>
        public async Task EnsureRealtimeForVisibleRoomsAsync(HttpClient api)
        {
            if (!_rt.IsConnected)
                await _rt.ConnectAsync(new Uri(api.BaseAddress!, "chatHub").ToString()).ConfigureAwait(false);

            if (!_wiredRealtime)
            {
                _rt.MessageReceived += OnMessageReceived;
                _wiredRealtime = true;
            }

            foreach (var roomId in Rooms.Select(r => r.RoomId).ToList())
                await _rt.JoinRoomAsync(roomId).ConfigureAwait(false);
        }

        private void OnMessageReceived(ReceiveMessageDto dto)
        {
            var mine = string.Equals(dto.SenderId, Me, StringComparison.OrdinalIgnoreCase);
            MainThread.BeginInvokeOnMainThread(() =>
            {
                var room = Rooms.FirstOrDefault(r => r.RoomId == dto.RoomId);
                if (room == null || dto.ServerSeq <= 0 || dto.ServerSeq <= room.LastServerSeq) return;

                room.LastServerSeq = dto.ServerSeq;
                room.LastMessagePreview = dto.Content ?? room.LastMessagePreview;
                room.LastMessageTs = dto.CreatedAt ?? DateTime.Now;
                if (!mine) room.UnreadCount++;

                // Removed and inserted at the top, which also redraws the changed row.
                Rooms.Remove(room);
                Rooms.Insert(0, room);
            });
        }

        /// <summary>
        /// Backfills the listed rooms, then shows them again as the local store now holds them.
        /// </summary>
        public async Task RefreshAndBackfillAsync()
        {
            var shown = await OnMainAsync(() => Rooms.ToList());
            if (shown.Count == 0) return;

            await _coordinator.InitializeForUserAsync(Me).ConfigureAwait(false);
            await _coordinator.EnsureRoomsBackfillAsync(
                shown.Select(r => (r.RoomId, r.LastServerSeq, r.LastMessageTs))).ConfigureAwait(false);

            var unread = shown.ToDictionary(r => r.RoomId, r => r.UnreadCount);
            var stored = await _local.GetRoomsOrderedAsync(1, Math.Max(shown.Count, PageSize)).ConfigureAwait(false);
            var rooms = new List<RoomLocal>();
            foreach (var r in stored.Where(r => unread.ContainsKey(r.RoomId)))
            {
                r.Name = await DisplayNameAsync(r).ConfigureAwait(false);
                r.UnreadCount = unread[r.RoomId];
                rooms.Add(r);
            }

            await OnMainAsync(() =>
            {
                Rooms.Clear();
                foreach (var r in rooms) Rooms.Add(r);
            });
        }

        /// <summary>
        /// After a read: the room's unread count is its last sequence less the local read cursor.
        /// </summary>
        public async Task RefreshOneRoomAsync(Guid roomId)
        {
            var stored = await _local.FindRoomAsync(roomId).ConfigureAwait(false);
            if (stored == null) return;
            var cursor = await _local.GetOrCreateCursorAsync(roomId).ConfigureAwait(false);
            var unread = (int)Math.Max(0, stored.LastServerSeq - cursor.LastReadServerSeq);

            await OnMainAsync(() =>
            {
                var i = Rooms.ToList().FindIndex(r => r.RoomId == roomId);
                if (i < 0) return;
                var room = Rooms[i];
                room.UnreadCount = unread;
                // Set again so the list redraws the row; RoomLocal raises no change events.
                Rooms[i] = room;
            });
        }

        private static Task OnMainAsync(Action action) => MainThread.InvokeOnMainThreadAsync(action);

        private static Task<T> OnMainAsync<T>(Func<T> func) => MainThread.InvokeOnMainThreadAsync(func);
    }
}
