using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;
using Microsoft.Maui.Controls.Shapes;
using Baton.Model.DTOs; // DTOs for tabs and board items
using Baton.Helpers;

namespace Baton
{
    public partial class BoardPage : ContentPage
    {
        /// <summary>
        /// Relative paths such as "Baton/ActiveBoardTabs" are used with this client, so it must
        /// arrive with a BaseAddress already set.
        /// </summary>
        private readonly HttpClient _httpClient;
        private int _selectedBoardSeq; // 현재 선택된 게시판 SEQ
        /// <summary>
        /// Counts posts already received for the current board and is sent as the offset: after two
        /// full pages it is 60, so the next request asks for rows 60 to 89.
        /// </summary>
        private int _currentOffset;    // 현재 게시물 로드 Offset
        private const int PageSize = 30; // 한 번에 로드할 게시물 수
        private bool _isInitialized = false;
        
        private Button _loadMoreButton; // 더보기 버튼 (추가 시 동적으로 삭제)
        private List<BoardTabDto> _boardTabs = new List<BoardTabDto>();
        private List<BoardDataDto> _boardItems = new List<BoardDataDto>();
        private Button _selectedTabButton; // 현재 선택된 탭 버튼

        public BoardPage(HttpClient httpClient)
        {
            InitializeComponent();
            _httpClient = httpClient;            

            // 폰트 크기 변경 메시지 구독
            WeakReferenceMessenger.Default.Register<FontSizeChangedMessage>(this, (r, message) =>
            {
                // 폰트 크기 변경 시 목록 재로드
                LoadInitialBoardListAsync(_selectedBoardSeq);
            });            

            // Loads tabs only on the first Appearing; returning from the detail modal raises
            // Appearing again, and reloading would reset the chosen tab and lose every page
            // already fetched.
            Appearing += async (s, e) =>
            {
                if (!_isInitialized)
                {
                    await LoadBoardTabsAsync();
                    _isInitialized = true;
                }
            };
        }

        /// <summary>
        /// 게시판 탭 목록 로드 후 첫 번째 탭의 게시물을 로드합니다.
        /// </summary>
        private async Task LoadBoardTabsAsync()
        {
            try
            {
                HttpResponseMessage response = await _httpClient.GetAsync("Baton/ActiveBoardTabs");
                response.EnsureSuccessStatusCode();
                var jsonString = await response.Content.ReadAsStringAsync();
                _boardTabs = JsonSerializer.Deserialize<List<BoardTabDto>>(jsonString, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

                // A null or empty tab list leaves the page blank and loads no posts.
                if (_boardTabs == null || _boardTabs.Count == 0)
                    return;

                // 탭 버튼 생성 및 상단바에 배치
                TabMenu.Children.Clear();
                _selectedTabButton = null;
                foreach (var tab in _boardTabs)
                {
                    var btn = new Button
                    {
                        Text = tab.BoardName,
                        BindingContext = tab.BoardSeq,
                        Style = (Style)Application.Current.Resources["TabButtonStyle"]
                    };
                    btn.Clicked += OnTabClicked;
                    TabMenu.Children.Add(btn);
                    // Marks only the first button whose BoardSeq matches the first tab; later tabs
                    // with a duplicate seq stay unhighlighted.
                    if (_selectedTabButton == null && tab.BoardSeq == _boardTabs.First().BoardSeq)
                    {
                        _selectedTabButton = btn;
                        btn.Style = (Style)Application.Current.Resources["SelectedTabButtonStyle"];
                    }
                }

                // 초기 탭은 첫 번째 탭으로 설정
                _selectedBoardSeq = _boardTabs.First().BoardSeq;
                await LoadInitialBoardListAsync(_selectedBoardSeq);
            }
            catch (Exception ex)
            {
                // The message is built from ex.Message, so network, HTTP status and JSON failures
                // all surface in the same dialog.
                await DisplayAlert("오류", "게시판 탭 로딩 실패: " + ex.Message, "확인");
            }
        }
        
        private async void OnTabClicked(object sender, EventArgs e)
        {
            // The board seq travels in BindingContext as a boxed int; any other value makes the
            // click do nothing.
            if (sender is Button btn && btn.BindingContext is int boardSeq)
            {
                // Reset previous tab button style
                if (_selectedTabButton != null)
                    _selectedTabButton.Style = (Style)Application.Current.Resources["TabButtonStyle"];

                // Highlight the selected tab button
                btn.Style = (Style)Application.Current.Resources["SelectedTabButtonStyle"];
                _selectedTabButton = btn;

                _selectedBoardSeq = boardSeq;
                // The tab style and _selectedBoardSeq change before the load, so the new tab is
                // highlighted even if the request fails.
                await LoadInitialBoardListAsync(boardSeq);
            }
        }

        /// <summary>
        /// 선택한 게시판의 초기 목록(30건)을 로드하고 하단에 더보기 버튼 추가.
        /// </summary>
        private async Task LoadInitialBoardListAsync(int boardSeq)
        {
            // Clears the view, the cache and the offset together so the new board starts at offset
            // 0 with no leftover posts or button.
            TabContentArea.Children.Clear();
            _boardItems.Clear();
            _currentOffset = 0;
            await LoadMoreBoardDataAsync(boardSeq);
        }
        
        /// <summary>
        /// 게시물 데이터를 페이징 방식으로 로드하여 추가합니다.
        /// </summary>
        private async Task LoadMoreBoardDataAsync(int boardSeq)
        {
            try
            {
                int offset = _currentOffset;
                string url = $"Baton/LoadMoreBoardData?boardSeq={boardSeq}&offset={offset}&limit={PageSize}";
                HttpResponseMessage response = await _httpClient.GetAsync(url);
                response.EnsureSuccessStatusCode();
                var jsonString = await response.Content.ReadAsStringAsync();
                var items = JsonSerializer.Deserialize<List<BoardDataDto>>(jsonString, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

                // A page that arrives after the tab changed, the list was reloaded or another
                // request already loaded this offset is dropped, so no page is shown twice or in
                // another board's list.
                if (boardSeq != _selectedBoardSeq || offset != _currentOffset)
                    return;
                
                // 로딩 전 더보기 버튼 제거
                RemoveLoadMoreButton();

                if (items == null || items.Count == 0)
                {
                    // Both checks must hold before showing the empty notice; an empty later page
                    // leaves the posts already shown and only drops the more button.
                    if (_currentOffset == 0 && TabContentArea.Children.Count == 0)
                    {
                        TabContentArea.Children.Add(new Label { Text = "조회된 게시글이 없습니다.", TextColor = Colors.Gray });
                    }
                    return;
                }

                _boardItems.AddRange(items);
                // Advances by the number actually received rather than PageSize, so a short page
                // cannot skip rows.
                _currentOffset += items.Count;
                
                // 각 게시물 항목 생성 후 하단에 추가
                foreach (var item in items)
                {
                    var itemView = CreateBoardItemView(item);
                    TabContentArea.Children.Add(itemView);
                }

                // 로드된 게시물 수가 페이지 크기와 같으면 더보기 버튼 추가
                if (items.Count == PageSize)
                {
                    _loadMoreButton = new Button
                    {
                        Text = "더 보기",                        
                        HorizontalOptions = LayoutOptions.Center
                    };
                    // Reads _selectedBoardSeq when clicked rather than capturing a value, so the
                    // button always pages the board that is currently selected.
                    _loadMoreButton.Clicked += async (s, e) => await LoadMoreBoardDataAsync(_selectedBoardSeq);
                    TabContentArea.Children.Add(_loadMoreButton);
                }
            }
            catch (Exception ex)
            {
                await DisplayAlert("오류", "게시판 데이터 로드 오류: " + ex.Message, "확인");
            }
        }
        
        /// <summary>
        /// 더보기 버튼을 제거합니다.
        /// </summary>
        private void RemoveLoadMoreButton()
        {
            // Cleared only when the button is still in the layout, which avoids removing a view
            // that a cleared layout no longer holds.
            if (_loadMoreButton != null && TabContentArea.Children.Contains(_loadMoreButton))
            {
                TabContentArea.Children.Remove(_loadMoreButton);
                _loadMoreButton = null;
            }
        }
        
        /// <summary>
        /// 단일 게시판 항목을 UI 뷰로 생성합니다.
        /// </summary>
        private View CreateBoardItemView(BoardDataDto item)
        {
            var titleLabel = new Label
            {
                Text = item.TITLE,
                Style = (Style)Application.Current.Resources["TitleLabelStyle"]
            };
            
            var dateLabel = new Label
            {
                Text = $"등록일자: {item.REG_DATE:yyyy-MM-dd HH:mm}",
                Style = (Style)Application.Current.Resources["DateLabelStyle"]
            };
            
            var frame = new Border
            {
                Stroke = Colors.LightGray,
                StrokeShape = new RoundRectangle { CornerRadius = 5 },
                Padding = 10
            };
            
            var itemLayout = new VerticalStackLayout
            {
                Spacing = 2,
                Children = { titleLabel, dateLabel }
            };
            
            frame.Content = itemLayout;
            
            var tapGesture = new TapGestureRecognizer();
            // 항목 터치 시 상세 모달을 띄우는 이벤트 핸들러 등록.
            // DOC_SEQ는 게시물 ID, 현재 선택된 탭의 BoardSeq를 함께 전달.
            tapGesture.Tapped += async (s, e) => await ShowDetailAsync(item.DOC_SEQ);
            frame.GestureRecognizers.Add(tapGesture);
            
            return frame;
        }

        /// <summary>
        /// 게시물 상세 페이지(모달) 호출.
        /// DocSeq와 BoardSeq를 BoardDetailModalPage에 전달합니다.
        /// </summary>
        private async Task ShowDetailAsync(int docSeq)
        {
            try
            {
                // The modal gets the same HttpClient, so it shares this page's base address.
                var detailPage = new BoardDetailModalPage(docSeq, _selectedBoardSeq, _httpClient);
                await Navigation.PushModalAsync(detailPage);
            }
            catch (Exception ex)
            {
                await DisplayAlert("오류", "상세 페이지 이동 오류: " + ex.Message, "확인");
            }
        }
        
    }
}
