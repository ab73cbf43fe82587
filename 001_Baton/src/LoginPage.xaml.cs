/*
 * Runs the login screen: a consent checkbox gates login, the typed ID and password are posted as
 * JSON to the server, and the reply decides the next page. AuthenticateUserAsync returns a
 * LoginResponse, or null after it has already shown its own alert. OnLoginClicked then stores the
 * login state in Preferences and opens either the first-time password change page or LoadingPage.
 * DisplayAlertSafe shows failures on whichever page the first window currently holds.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Maui.Controls;
using Baton.Model.DTOs;
using Baton.Model;
using Microsoft.Maui.Storage;

namespace Baton
{
    public partial class LoginPage : ContentPage
    {
        /// <summary>
        /// The injected client and local database are not used here beyond login; they are handed
        /// on unchanged to whichever page comes next.
        /// </summary>
        private readonly HttpClient _httpClient;
        private readonly Baton.SQLite.SQLiteDbContext _local;

        public LoginPage(HttpClient httpClient, Baton.SQLite.SQLiteDbContext local)
        {
            InitializeComponent();
            _httpClient = httpClient;
            _local = local;
        }

        private async void OnDetailsTapped(object sender, EventArgs e)
        {
            // The consent text is only displayed; tapping the details link does not tick
            // agreementCheckBox, so consent still has to be given separately.
            string privacyPolicyText =
            "1. 수집 및 이용목적\r\n" +
            "○ 수집정보 : 이름, 소속부서, 직위, 담당업무, 사무실/휴대폰 전화번호, 이메일, 사진 등\r\n" +
            "○ 이용목적 : 한빛군청내 직원검색, 연락, 공지사항(애경사등) 전달, 비상연락망\r\n\r\n" +

            "2. 이용조직\r\n" +
            "○ 한빛군청 (의원포함)\r\n\r\n" +

            "3. 상업적 활용 금지\r\n" +
            "○ 본 애플리케이션 내 모든 개인정보는 상기 2항에 명시된 활용조직 이외에 유출·사용을 금하며,\r\n" +
            "  모든 상업적 목적의 활용을 금합니다.\r\n\r\n" +

            "4. 보유 및 이용기간\r\n" +
            "○ 서비스 종료 시 또는 퇴직(전출 등) 시 폐기\r\n\r\n" +

            "5. 동의 여부에 따른 앱 사용 제한\r\n" +
            "○ 본 동의서에 동의한 사용자에 한하여 앱의 모든 기능을 사용할 수 있습니다.";

            await DisplayAlert("개인정보활용동의", privacyPolicyText, "닫기");
        }

        private async void OnLoginClicked(object sender, EventArgs e)
        {
            // Consent is checked before any network call, so an unticked box never sends
            // credentials.
            if (!agreementCheckBox.IsChecked)
            {
                await DisplayAlert("알림", "개인정보 수집 및 이용에 동의하셔야 합니다.", "확인");
                return;
            }

            // Empty entries can yield null Text, which is sent as JSON null rather than stopping
            // the request here.
            string id = idEntry.Text;
            string password = passwordEntry.Text;

            // 로그인 인증 수행
            var response = await AuthenticateUserAsync(id, password);

            if (response != null && response.Success)
            {
                // 로그인 상태와 LogonId를 저장
                Preferences.Set("IsLoggedIn", true);
                Preferences.Set("LogonId", response.LogonId);

                // When FirstChangePassword is false, the password-change page is pushed on the
                // navigation stack; when true, the login flow continues to LoadingPage.
                if (!response.FirstChangePassword)
                {
                    // LogonId를 FirstTimePasswordChangePage로 전달
                    await Navigation.PushAsync(new FirstTimePasswordChangePage(response.LogonId, _httpClient, _local));
                }
                // LoadingPage로 이동합니다.
                else if (Application.Current?.Windows?.Count > 0 && Application.Current.Windows[0] != null)
                {
                    // Replacing the window's root page removes the login page from navigation, so
                    // Back cannot return to it.
                    Application.Current.Windows[0].Page = new LoadingPage(_httpClient, _local);
                }
                else
                {
                    await DisplayAlert("오류", "애플리케이션 창을 초기화할 수 없습니다.", "확인");
                }
            }
            // A null response means AuthenticateUserAsync has already shown its error alert.
            else if (response != null)
            {
                // 서버 메시지 우선, 없으면 기본값
                var msg = string.IsNullOrWhiteSpace(response?.Message)
                    ? "ID 또는 비밀번호가 올바르지 않습니다."
                    : response.Message;

                // For example, a reply of {"success":false,"message":""} shows the default
                // invalid-ID-or-password text.
                await DisplayAlertSafe("로그인 실패", msg, "확인");
            }
        }

        /// <summary>
        /// Alerts go to the first window's current page, which may no longer be this page after
        /// navigation, and any exception from showing them is swallowed.
        /// </summary>
        private async Task DisplayAlertSafe(string title, string message, string cancel)
        {
            try
            {
                var win = Application.Current?.Windows?.Count > 0 ? Application.Current.Windows[0] : null;
                if (win?.Page is Page page)
                {
                    await page.DisplayAlert(title, message, cancel);
                }
                else
                {
                    // 마지막 수단: 현재 로그인 페이지에 표시시도
                    await DisplayAlert(title, message, cancel);
                }
            }
            catch
            {
                // 무시: 실패 시 조용히
            }
        }

        private async Task<LoginResponse> AuthenticateUserAsync(string id, string password)
        {
            try
            {
                // 서버의 로그인 엔드포인트 URL
                var requestUrl = "accountrelay/login";

                // 서버로 보낼 데이터 형식 준비
                var requestData = new StringContent(
                    Newtonsoft.Json.JsonConvert.SerializeObject(new { id, password }),
                    Encoding.UTF8,
                    "application/json");

                // HTTP POST 요청 보내기
                var response = await _httpClient.PostAsync(requestUrl, requestData);
                // The body is read regardless of status code, so a 401 with a JSON body is still
                // parsed for its message.
                var responseString = await response.Content.ReadAsStringAsync();

                // JSON 먼저 시도
                var result = Newtonsoft.Json.JsonConvert.DeserializeObject<LoginResponse>(responseString);
                if (result == null || string.IsNullOrWhiteSpace(result.Message))
                {
                    // 처리된 JSON이지만 LoginResponse에 Message가 비어있을 수 있으니
                    try
                    {
                        // The body is parsed a second time as a loose object so a lowercase
                        // "message" key can supply the text when the typed result has none.
                        dynamic dynObj = Newtonsoft.Json.JsonConvert.DeserializeObject<object>(responseString);
                        string parsedMsg = dynObj?.message;
                        if (result == null)
                        {
                            // An empty body deserializes to null, which becomes a failed response
                            // with an empty message.
                            result = new LoginResponse { Success = false, Message = parsedMsg ?? "" };
                        }
                        else if (string.IsNullOrWhiteSpace(result.Message))
                        {
                            result.Message = parsedMsg ?? result.Message;
                        }
                    }
                    catch
                    {
                        // JSON 파싱 불가한 경우는 상태코드로 대체
                    }
                }

                // Only if the inner parse left result null does success fall back to the HTTP
                // status code.
                return result ?? new LoginResponse
                {
                    Success = response.IsSuccessStatusCode,
                    Message = "" // 굳이 "응답 비어있음"으로 박제하지 않고 비워두면, 상위에서 기본 안내를 붙여줌
                };
            }
            catch (Exception ex)
            {
                // Any exception lands here, including network failures and a non-JSON body, not
                // just DNS problems.
                await DisplayAlertSafe("오류", $"인증 중 오류 발생: DNS를 확인해주세요. {ex.Message}", "확인");
                return null;
            }
        }
    }
}
