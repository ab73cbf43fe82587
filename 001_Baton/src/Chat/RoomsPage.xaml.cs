using Baton.ViewModels;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using System.Net.Http.Json;

namespace Baton.Chat;

public partial class RoomsPage : ContentPage
{
    private readonly RoomsViewModel _vm;
    private readonly HttpClient _api;
    private CancellationTokenSource? _searchCts;

    public RoomsPage(RoomsViewModel vm, HttpClient api)
    {
        InitializeComponent();

        _vm = vm;
        _api = api;
        BindingContext = _vm;

        // 검색: 현재는 서비스 대기 안내만 표시
        Search.TextChanged += OnSearchTextChanged;
    }

    // 서버에서 전체 방 로드 → 백필 → 실시간 부착
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // Only the awaited first two steps report failures here; the Task.Run work is not awaited,
        // so its exceptions never reach this catch.
        try
        {
            // 1) 서버에서 전체 방 수집(로컬 Rooms 갱신)
            await _vm.LoadFirstPageAsync();

            // 2) 보이는 방부터 실시간 구독
            await _vm.EnsureRealtimeForVisibleRoomsAsync(_api);

            // 3) 백그라운드 정합성 보강(백필+재시도)
            _ = Task.Run(async () =>
            {
                // 백필 보강
                await _vm.RefreshAndBackfillAsync();

                // 뷰포트 재계산
                await _vm.EnsureRealtimeForVisibleRoomsAsync(_api);
            });
        }
        catch (Exception ex)
        {
            await DisplayAlert("오류", "채팅방 목록 로딩 실패: " + ex.Message, "확인");
        }
    }


    private void OnSearchTextChanged(object? sender, TextChangedEventArgs e)
    {
        _searchCts?.Cancel();

        // The alert is marshalled to the main thread before being shown.
        MainThread.BeginInvokeOnMainThread(async () =>
        {
            await DisplayAlert("알림", "서비스 대기중입니다.", "닫기");
        });
    }

    // 당겨서 새로고침 → 서버에서 첫 페이지만 로드
    private async void OnRoomsRefreshing(object? sender, EventArgs e)
    {
        try
        {
            await _vm.LoadFirstPageAsync();

            // ★ 새로고침 후에도 보이는 방에 대해 실시간 구독 보강
            await _vm.EnsureRealtimeForVisibleRoomsAsync(_api);
        }
        catch (Exception ex)
        {
            await DisplayAlert("오류", "채팅방 목록 로딩 실패: " + ex.Message, "확인");
        }
        finally
        {
            // Reset in finally so the refresh spinner stops even when loading fails.
            if (sender is RefreshView rv) rv.IsRefreshing = false;
        }
    }

    // 바닥 근접 → 서버에서 다음 페이지 로드 + 보이는 방만 실시간 구독 보강
    private async void OnRoomsRemainingItemsThresholdReached(object? sender, EventArgs e)
    {
        try
        {
            await _vm.LoadNextPageAsync();

            // 다음 페이지가 뷰포트에 들어오면 실시간 보강
            await _vm.EnsureRealtimeForVisibleRoomsAsync(_api);
        }
        catch (Exception ex)
        {
            await DisplayAlert("오류", "채팅방 목록 로딩 실패: " + ex.Message, "확인");
        }
    }

    // 항목 선택 → 상세 이동
    private async void OnSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        try
        {
            // Only a RoomLocal item navigates; an empty or cleared selection does nothing.
            if (e.CurrentSelection?.FirstOrDefault() is Baton.SQLite.RoomLocal room)
            {
                // Clearing the selection lets the same room be tapped again; the SelectionChanged
                // this raises has an empty selection, which the type check above skips.
                RoomsView.SelectedItem = null;
                // A null room name falls back to "대화" so the Chat page always gets a title.
                var navQuery = new Dictionary<string, object>
                {
                    ["roomId"] = room.RoomId,
                    ["roomName"] = room.Name ?? "대화"
                };
                await Shell.Current.GoToAsync("Chat", navQuery);
            }
        }
        catch (Exception ex)
        {
            await DisplayAlert("오류", "채팅방 이동 실패: " + ex.Message, "확인");
        }
    }
    //채팅방 생성
    private async void OnCreateRoomFabClicked(object? sender, EventArgs e)
    {
        await DisplayAlert("알림", "단체 채팅방 기능은 서비스 준비중입니다.", "닫기");
    }
}
