/*
 * Runs the app's start-up sequence on a progress page, then replaces the window's root page. Once
 * the page has loaded, OnLoaded runs four steps in order: org chart setup, device activation, push
 * subscription and a first chat sync, showing each stage through posted label and progress-bar
 * updates. Org setup and push registration run inside RunWithTimeout, and only org setup stops
 * loading when it returns false. Any exception shows an alert and falls back to the login page;
 * success installs AppShell.
 */
using Baton.SQLite;
using Baton.Loading;
using System;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls.Xaml;

namespace Baton;

public partial class LoadingPage : ContentPage
{
    /// <summary>
    /// Shared with every loader, and passed on to AppShell or LoginPage.
    /// </summary>
    private readonly System.Net.Http.HttpClient _httpClient;
    private readonly SQLiteDbContext _local;

    public LoadingPage(System.Net.Http.HttpClient httpClient, SQLiteDbContext local)
    {
        InitializeComponent();
        _httpClient = httpClient;
        // Loading starts only once the page is on screen, so the UI exists when the progress
        // updates run.
        this.Loaded += OnLoaded;
        _local = local;
    }


    private async void OnLoaded(object? sender, EventArgs e)
    {
        try
        {
            int totalSteps = 3; // 전체 로딩 단계 수
            int currentStep = 0;

            // 조직도 초기화 (30초 타임아웃)
            SetLoadingMessage("조직도 데이터 준비중...");
            // Progress runs 0, 1/3, 2/3, then 1 before both the chat step and the completion
            // message, because totalSteps is 3 and currentStep reaches 3 before the chat step.
            UpdateProgress(currentStep, totalSteps);
            var orgLoader = new Loading.Org(_httpClient);
            // A timeout after 30 s or any exception from InitDataAsync gives false here, and the
            // thrown exception leads to the alert and login fallback.
            var initSuccess = await RunWithTimeout(() => orgLoader.InitDataAsync(), 30000);
            if (!initSuccess)
            {
                throw new Exception("조직도 로딩 오류(DNS Not Found)\n로그인X 재기동O");
            }
            currentStep++;

            // 활성 상태 확인
            SetLoadingMessage("장치 활성화 확인중...");
            UpdateProgress(currentStep, totalSteps);
            var activeLoader = new Loading.Active(_httpClient);
            // Retries until registration succeeds; each capacity error opens the device manager,
            // and cancelling it ends loading through the outer catch.
            while (true)
            {
                try
                {
                    await activeLoader.CheckAndRegisterAsync();
                    break;
                }
                catch (DeviceCapacityExceededException)
                {
                    // 장치 한도 초과 시 장치 관리 모달 표시
                    var result = await AccountLogin.DeviceManagerModalPage.ShowAsync(this, _httpClient);
                    if (!result)
                    {
                        // 사용자가 취소하면 로그인 페이지로
                        throw new Exception("장치 관리가 취소되었습니다.");
                    }
                    // 장치 정리 완료 후 재시도
                }
            }
            currentStep++;

            // OneSignal 등록 (10초 타임아웃)
            SetLoadingMessage("푸시 구독 등록중...");
            UpdateProgress(currentStep, totalSteps);
            var oneSignalLoader = new Loading.OneSignalId(_httpClient);
            // The result is ignored, so a failed or timed-out push registration does not stop
            // start-up.
            await RunWithTimeout(() => oneSignalLoader.RegisterAsync(), 10000);
            currentStep++;

            // 채팅 데이터 로딩
            SetLoadingMessage("채팅 데이터 동기화중...");
            UpdateProgress(currentStep, totalSteps);
            var chatLoader = new Loading.ChatLoading(_httpClient, _local);

            // 로딩 완료
            SetLoadingMessage("로딩 완료!");
            UpdateProgress(currentStep, totalSteps);
            
            await chatLoader.RunAsync(20); // 20개씩 로딩 (1페이지)
            // Leaves the completion message visible briefly before the page swap.
            await Task.Delay(300);

            var app = Application.Current;
            if (app != null && app.Windows.Count > 0 && app.Windows[0] != null)
            {
                // The swap is posted to the main thread because OnLoaded may resume elsewhere
                // after its awaits.
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    app.Windows[0].Page = new AppShell(_httpClient);
                });
            }
            else
            {
                throw new Exception("윈도우가 초기화되지 않았습니다.");
            }
        }
        catch (System.Exception ex)
        {
            await DisplayAlert("오류", ex.Message, "확인");

            var app = Application.Current;
            if (app != null && app.Windows.Count > 0 && app.Windows[0] != null)
            {
                // This runs after the awaited alert, on the UI thread, so it sets the page
                // directly instead of posting. Wrapped as at start-up, so login can push pages.
                app.Windows[0].Page = new NavigationPage(new LoginPage(_httpClient, _local));
            }
        }
    }


    private void UpdateProgress(int step, int totalSteps)
    {
        // The cast avoids integer division, where 1/3 would give 0.
        var progress = (double)step / totalSteps;
        MainThread.BeginInvokeOnMainThread(() =>
        {
            LoadingProgress.Progress = progress;
        });
    }

    private void SetLoadingMessage(string message)
    {
        MainThread.BeginInvokeOnMainThread(() =>
        {
            LoadingMessage.Text = message;
        });
    }

    // 타임아웃 처리 헬퍼
    private async Task<bool> RunWithTimeout(Func<Task<bool>> func, int timeoutMs)
    {
        // The token only cancels the delay task; the work from func keeps running after a timeout.
        using var cts = new CancellationTokenSource(timeoutMs);
        try
        {
            var task = func();
            // The TimeoutException thrown here is caught by the catch below and becomes false, as
            // does any exception from the awaited task.
            if (await Task.WhenAny(task, Task.Delay(timeoutMs, cts.Token)) == task)
                return await task;
            else
                throw new TimeoutException("네트워크 타임아웃");
        }
        catch (Exception)
        {
            return false;
        }
    }
}
