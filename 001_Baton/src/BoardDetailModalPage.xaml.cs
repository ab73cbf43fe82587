using Baton.Model.DTOs;
using Microsoft.Maui.Controls;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Maui.Controls.PlatformConfiguration;
using Microsoft.Maui.Controls.PlatformConfiguration.iOSSpecific;
using Application = Microsoft.Maui.Controls.Application;

namespace Baton;

public partial class BoardDetailModalPage : ContentPage
{
    private readonly HttpClient _httpClient;
    private readonly int _docSeq;
    private int? _boardSeq;

    public BoardDetailModalPage(int docSeq, int boardSeq, HttpClient httpClient)
    {
        InitializeComponent();
        _docSeq = docSeq;
        _boardSeq = boardSeq;
        _httpClient = httpClient;

        this.On<iOS>().SetModalPresentationStyle(UIModalPresentationStyle.FullScreen);

        // 본문과 첨부파일 목록 로딩
        LoadDetailAsync();
    }

    private async Task LoadDetailAsync()
    {
        try
        {
            // 1. BoardDetailDto 형태로 본문, 제목 로딩
            var url = $"Baton/BoardDetail?docSeq={_docSeq}";
            var response = await _httpClient.GetAsync(url);
            response.EnsureSuccessStatusCode();

            var json = await response.Content.ReadAsStringAsync();

            var detail = JsonSerializer.Deserialize<BoardDetailDto>(
                json,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

            if (detail != null)
            {
                var title = string.IsNullOrEmpty(detail.Title) ? "(제목 없음)" : detail.Title;
                var contents = string.IsNullOrWhiteSpace(detail.Contents) ? "(내용이 비어있습니다.)" : detail.Contents;

                string htmlContent = $@"
<html>
<head>
    <meta name='viewport' content='width=device-width, initial-scale=1.0, minimum-scale=1.0, maximum-scale=3.0, user-scalable=yes'>
</head>
<body>
    <h3>{title}</h3><hr/>{contents}
</body>
</html>";

                ContentWebView.Source = new HtmlWebViewSource
                {
                    Html = htmlContent
                };

                await LoadAttachmentsAsync();
            }
            else
            {
                await DisplayAlert("오류", "게시글 상세 정보를 불러오지 못했습니다.", "확인");
            }
        }
        catch (Exception ex)
        {
            await DisplayAlert("오류", "상세 로딩 오류: " + ex.Message, "확인");
        }
    }

    private async Task LoadAttachmentsAsync()
    {
        try
        {
            var attachmentUrl = $"Baton/Attachments?docSeq={_docSeq}";
            var response = await _httpClient.GetAsync(attachmentUrl);

            if (!response.IsSuccessStatusCode)
            {
                return;
            }

            var jsonText = await response.Content.ReadAsStringAsync();
            var list = JsonSerializer.Deserialize<List<AttachmentDto>>(
                jsonText,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true }
            );

            if (list == null || list.Count == 0)
            {
                return;
            }

            AttachmentLayout.Children.Clear();

            // "첨부파일" 라벨
            AttachmentLayout.Children.Add(new Label
            {
                Text = "첨부파일",
                FontAttributes = FontAttributes.Bold,
                FontSize = 14
            });

            foreach (var att in list)
            {
                // a) "열기" 버튼
                var openButton = new Button
                {
                    Text = "열기",
                    FontSize = 12,
                    Padding = new Thickness(8, 0)
                };
                // 클릭 시: Controller에서 bytes를 받아, 캐시 디렉토리에 저장 후 Launcher.OpenAsync
                openButton.Clicked += async (s, e) =>
                {
                    await DownloadAndOpenFileAsync(att.VName);
                };

                // b) "다운" 버튼
                var saveButton = new Button
                {
                    Text = "다운",
                    FontSize = 12,
                    Padding = new Thickness(8, 0)
                };
                saveButton.Clicked += async (s, e) =>
                {
                    await DownloadAndSaveFileAsync(att.VName);
                };

                // c) 파일명 라벨
                var nameLabel = new Label
                {
                    Text = att.VName,
                    FontSize = 12,
                    VerticalOptions = LayoutOptions.Center,
                    LineBreakMode = LineBreakMode.MiddleTruncation,
                    MaxLines = 1,
                    TextColor = Application.Current?.RequestedTheme == AppTheme.Dark 
                          ? Color.FromArgb("#7EC8E3")  // 다크모드: 밝은 블루
                          : Color.FromArgb("#2B0B98")  // 라이트모드: 진한 네이비
                };

                // Grid로 라벨+버튼들 배치
                var grid = new Grid
                {
                    ColumnDefinitions =
                    {
                        new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                        new ColumnDefinition { Width = GridLength.Auto },
                        new ColumnDefinition { Width = GridLength.Auto }
                    },
                    Margin = new Thickness(0, 2)
                };

                grid.Add(nameLabel, 0, 0);
                grid.Add(openButton, 1, 0);
                grid.Add(saveButton, 2, 0);

                AttachmentLayout.Children.Add(grid);
            }
        }
        catch
        {
            // 에러 세부는 표시하지 않고 조용히 넘김
        }
    }

    // [1] "열기" 로직: 파일을 캐시에 쓰고 바로 여는 패턴
    private async Task DownloadAndOpenFileAsync(string vName)
    {
        try
        {
            // 프로그래스바 표시
            DownloadProgressBar.IsVisible = true;
            DownloadProgressBar.Progress = 0;

            var progress = new Progress<double>(value =>
            {
                DownloadProgressBar.Progress = value;
            });

            // 서버로부터 파일 바이트를 받아옴 (진행률 업데이트)
            var fileBytes = await DownloadAttachmentAsync(vName, progress);

            // 프로그래스바 숨김
            DownloadProgressBar.IsVisible = false;

            if (fileBytes == null)
            {
                await DisplayAlert("오류", "파일 다운로드 실패", "확인");
                return;
            }

            // 캐시 디렉토리에 저장
            string cachePath = CombineWithinFolder(FileSystem.CacheDirectory, vName);
            File.WriteAllBytes(cachePath, fileBytes);

            // 파일 열기
            await Launcher.OpenAsync(new OpenFileRequest
            {
                File = new ReadOnlyFile(cachePath)
            });
        }
        catch (Exception ex)
        {
            DownloadProgressBar.IsVisible = false;
            await DisplayAlert("오류", "파일 열기 실패: " + ex.Message, "확인");
        }
    }

    // [2] "다운" 로직: 다운로드 폴더에 저장하는 패턴
    private async Task DownloadAndSaveFileAsync(string vName)
    {
        try
        {
            // 프로그래스바 표시
            DownloadProgressBar.IsVisible = true;
            DownloadProgressBar.Progress = 0;

            var progress = new Progress<double>(value =>
            {
                DownloadProgressBar.Progress = value;
            });

            // 서버로부터 파일 바이트를 받아옴
            var fileBytes = await DownloadAttachmentAsync(vName, progress);

            // 프로그래스바 숨김
            DownloadProgressBar.IsVisible = false;

            if (fileBytes == null)
            {
                await DisplayAlert("오류", "파일 다운로드 실패", "확인");
                return;
            }

            var appDataDirectory = FileSystem.Current.AppDataDirectory;

#if ANDROID
            string downloadPath = CombineWithinFolder(Android.OS.Environment.GetExternalStoragePublicDirectory(Android.OS.Environment.DirectoryDownloads)!.AbsolutePath, vName);
#else
            // Other platforms have no shared Download folder, so the file goes to the app's own.
            string downloadPath = CombineWithinFolder(appDataDirectory, vName);
#endif
            File.WriteAllBytes(downloadPath, fileBytes);
            await DisplayAlert("완료", "다운로드 완료: " + downloadPath, "확인");
        }
        catch (Exception ex)
        {
            DownloadProgressBar.IsVisible = false;
            await DisplayAlert("오류", "파일 저장 실패: " + ex.Message, "확인");
        }
    }

    // c) 서버에서 파일을 바이너리로 받아오는 공통 메서드 (진행률 추가)
    private async Task<byte[]> DownloadAttachmentAsync(string vName, IProgress<double> progress)
    {
        // BoardDetailModalPage 생성 시 열린 문서의 boardSeq를 사용
        int boardSeq = await GetBoardSeqForCurrentDocAsync();
        string url = $"Baton/DownloadAttachment?docSeq={_docSeq}&boardSeq={boardSeq}&vName={Uri.EscapeDataString(vName)}";
        try
        {
            using (var response = await _httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead))
            {
                if (!response.IsSuccessStatusCode)
                    return null;

                var contentLength = response.Content.Headers.ContentLength ?? -1;

                using (var stream = await response.Content.ReadAsStreamAsync())
                using (var ms = new MemoryStream())
                {
                    var buffer = new byte[8192];
                    int read;
                    long totalRead = 0;
                    while ((read = await stream.ReadAsync(buffer, 0, buffer.Length)) > 0)
                    {
                        ms.Write(buffer, 0, read);
                        totalRead += read;
                        if (contentLength > 0)
                        {
                            var progressValue = (double)totalRead / contentLength;
                            progress.Report(progressValue);
                        }
                    }
                    return ms.ToArray();
                }
            }
        }
        catch
        {
            return null;
        }
    }

    private static string CombineWithinFolder(string baseDir, string fileName)
    {
        var basePath = Path.GetFullPath(baseDir);
        var fullPath = Path.GetFullPath(Path.Combine(basePath, fileName));
        var prefix = Path.EndsInDirectorySeparator(basePath) ? basePath : basePath + Path.DirectorySeparatorChar;
        if (!fullPath.StartsWith(prefix, StringComparison.Ordinal))
        {
            throw new InvalidOperationException("잘못된 파일 이름입니다.");
        }
        return fullPath;
    }

    private Task<int> GetBoardSeqForCurrentDocAsync()
    {
        if (_boardSeq.HasValue)
        {
            return Task.FromResult(_boardSeq.Value);
        }
        else
        {
            throw new InvalidOperationException("boardSeq 정보를 찾을 수 없습니다.");
        }
    }
    private async void OnCloseButtonClicked(object sender, EventArgs e)
    {
        // 모달 페이지 닫기
        await Navigation.PopModalAsync();
    }
}
