/*
 * Sends the device's OneSignal push subscription id to the server along with the logged-in user
 * and device details. RegisterAsync throws when there is no subscription id or no stored LogonId,
 * and otherwise reports only whether the POST got a 2xx status.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Text;
using System.Text.Json;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Storage;
using OneSignalSDK.DotNet;

namespace Baton.Loading
{
    public class OneSignalId
    {
        private readonly HttpClient _httpClient;

        public OneSignalId(HttpClient httpClient)
        {
            _httpClient = httpClient;
        }


        public async Task<bool> RegisterAsync()
        {
            // 구독 Id 확인
            string? osId = OneSignal.User.PushSubscription?.Id;

            // PushSubscription or its Id may not be set yet, in which case registration is refused
            // before any request is made.
            if (string.IsNullOrEmpty(osId))
                throw new Exception("OneSignal 구독 ID를 가져오지 못했습니다.");
            
            // LogonId 가져오기
            string? logonId = Preferences.Get("LogonId", null);

            if (string.IsNullOrEmpty(logonId))
                throw new Exception("로그인 정보가 없습니다.");
            
            // 서버에 전송
            var requestData = new {
                logonId = logonId,
                osPlatform = DeviceInfo.Platform.ToString(),
                deviceName = DeviceInfo.Model,
                osId = osId
            };

            using var content = new StringContent(JsonSerializer.Serialize(requestData), Encoding.UTF8, "application/json");

            // A non-2xx status returns false rather than throwing, unlike the missing-input cases
            // above; the response body is never read.
            using var response = await _httpClient.PostAsync("Baton/RegisterPushSubscription", content);
            return response.IsSuccessStatusCode;
        }
    }
}
