/*
 * Confirms with the server that the logged-in user's device is active, registering it first when
 * the server asks for device details. CheckAndRegisterAsync reads LogonId and DeviceId from
 * Preferences and makes up to four POSTs in order: CheckDeviceUuid if a device id is saved, then
 * CheckDeviceModel, and, when the server answers needDeviceInfo true, RegisterDeviceInfo followed
 * by ActiveDeviceCheck. It returns true on success and throws on any failure, using the server's
 * own message where TryExtractServerMessage finds one. TrySaveDeviceId stores the id the server
 * issues, so later runs take the saved-id path.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Storage;

namespace Baton.Loading;

public class Active
{
    /// <summary>
    /// The request paths are relative, so they resolve only if the injected client has a
    /// BaseAddress.
    /// </summary>
    private readonly HttpClient _httpClient;

    public Active(HttpClient httpClient)
    {
        _httpClient = httpClient;
    }

    /// <summary>
    /// Never returns false: every path either returns true or throws, and
    /// DeviceCapacityExceededException is thrown only for an HTTP 409 from registration.
    /// </summary>
    public async Task<bool> CheckAndRegisterAsync()
    {
        // With a null default, a missing key yields null, so callers must have stored LogonId at
        // login before calling this.
        string? logonId = Preferences.Get("LogonId", null);
        if (string.IsNullOrEmpty(logonId))
            throw new Exception("로그인 정보가 없습니다.");

        // =============================
        // 1️⃣ 저장된 UUID 확인
        // =============================
        string? savedUuid = Preferences.Get("DeviceId", null);

        // Without a saved id this step is skipped and the flow starts at the model check.
        if (!string.IsNullOrWhiteSpace(savedUuid))
        {
            var body = new StringContent(JsonSerializer.Serialize(
                new { logonId, deviceId = savedUuid }), Encoding.UTF8, "application/json");

            var uuidRes = await _httpClient.PostAsync("Baton/CheckDeviceUuid", body);
            var uuidRaw = await uuidRes.Content.ReadAsStringAsync();

            if (uuidRes.IsSuccessStatusCode)
            {
                // An empty 2xx body counts as success here.
                if (IsSuccessPayload(uuidRaw))
                    return true;

                // A 2xx body that is neither a success payload nor valid JSON makes Parse throw a
                // JsonException, which is not caught here.
                using var uuidDoc = JsonDocument.Parse(uuidRaw);
                // needDeviceInfo true is the only non-success answer that does not throw; the flow
                // falls through to the model check.
                if (uuidDoc.RootElement.TryGetProperty("needDeviceInfo", out var needUuid)
                    && needUuid.ValueKind == JsonValueKind.True)
                {
                    // 장치 정보가 필요하므로 아래로 진행
                }
                else
                {
                    throw new Exception(TryExtractServerMessage(uuidRaw) ?? "장치 활성화 확인 실패");
                }
            }
            else
            {
                throw new Exception(TryExtractServerMessage(uuidRaw) ?? "장치 활성화 확인 실패");
            }
        }

        // =============================
        // 2️⃣ deviceModel 기반 자동 등록 시도
        // =============================
        var modelBody = new StringContent(JsonSerializer.Serialize(
            new { logonId, deviceName = DeviceInfo.Model, osPlatform = DeviceInfo.Platform.ToString() }),
            Encoding.UTF8, "application/json");

        // The status code of this call is not inspected; the decision rests on the body alone.
        var modelRes = await _httpClient.PostAsync("Baton/CheckDeviceModel", modelBody);
        var modelJson = await modelRes.Content.ReadAsStringAsync();

        // Deserialize throws on a non-JSON body, and TryGetProperty throws
        // InvalidOperationException if the root is not an object.
        var modelObj = JsonSerializer.Deserialize<JsonElement>(modelJson);

        // GetBoolean throws if needDeviceInfo holds anything other than true or false.
        if (modelObj.TryGetProperty("needDeviceInfo", out var needInfo) &&
            needInfo.GetBoolean())
        {
            // 최초 등록: 최대 장치 수 초과 시 여기서 HTTP 409가 옴
            int? versionCode = int.TryParse(AppInfo.Current.BuildString, out int code) ? code : null;

            // versionCode is the build string parsed as an integer, for example "42" gives 42
            // while "1.0.3" fails to parse and is sent as null.
            var registerInfo = new
            {
                logonId,
                deviceManufacturer = DeviceInfo.Manufacturer,
                deviceModel = DeviceInfo.Model,
                deviceName = DeviceInfo.Name,
                osVersion = DeviceInfo.VersionString,
                osPlatform = DeviceInfo.Platform.ToString(),
                appVersion = AppInfo.Current.VersionString,
                appVersionCode = versionCode
            };

            var registerBody = new StringContent(JsonSerializer.Serialize(registerInfo), Encoding.UTF8, "application/json");

            var regRes = await _httpClient.PostAsync("Baton/RegisterDeviceInfo", registerBody);
            var regText = await regRes.Content.ReadAsStringAsync();

            // 409 is tested before the generic status check so capacity rejection gets its own
            // exception type instead of the plain one below.
            if (regRes.StatusCode == System.Net.HttpStatusCode.Conflict)
            {
                // HTTP 409: 허용된 최대 장치 수 초과 → 등록 불가
                throw new DeviceCapacityExceededException(
                    TryExtractServerMessage(regText) ?? "허용된 최대 장치 수를 초과했습니다.");
            }

            if (!regRes.IsSuccessStatusCode)
            {
                string? serverMsg = TryExtractServerMessage(regText);
                throw new Exception(string.IsNullOrWhiteSpace(serverMsg) ? "장치 등록 실패" : serverMsg);
            }

            // If the response carries no usable deviceId nothing is stored, and the next run skips
            // the saved-id check and goes straight to the model check.
            TrySaveDeviceId(regText);

            // 등록 후 활성화 재확인
            var activeBody = new StringContent(JsonSerializer.Serialize(new { logonId }), Encoding.UTF8, "application/json");
            // Activation is rechecked by logonId alone; the newly saved device id is not sent.
            var activeRes = await _httpClient.PostAsync("Baton/ActiveDeviceCheck", activeBody);
            var activeRaw = await activeRes.Content.ReadAsStringAsync();

            if (!activeRes.IsSuccessStatusCode)
            {
                string? serverMsg = TryExtractServerMessage(activeRaw);
                throw new Exception(string.IsNullOrWhiteSpace(serverMsg) ? "장치 활성화 확인 실패" : serverMsg);
            }

            if (IsSuccessPayload(activeRaw))
                return true;

            throw new Exception(TryExtractServerMessage(activeRaw) ?? "장치 활성화 확인 실패");
        }

        // modelCheck가 성공했으면 리턴
        if (modelObj.TryGetProperty("success",out var successElem) && successElem.GetBoolean())
        {
            return true;
        }

        // Reached when the model check neither asks for device info nor reports success, for
        // example {"success":false} or a body with neither field.
        throw new Exception("장치 활성화 확인 실패");
    }

    /// <summary>
    /// Reads loosely formatted success answers: blank gives true, "true" or a quoted "false" parse
    /// as bools, and in an object the first "success" property matched case-insensitively decides
    /// if it is a JSON bool or a bool string. For example {"Success":"true"} gives true, while
    /// {"success":1}, invalid JSON or a non-object give false.
    /// </summary>
    private static bool IsSuccessPayload(string body)
    {
        if (string.IsNullOrWhiteSpace(body))
            return true; // empty body means success

        // Try bare bool
        if (bool.TryParse(body.Trim(' ', '"'), out bool bareBool))
            return bareBool;

        try
        {
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            if (root.ValueKind == JsonValueKind.Object)
            {
                foreach (var prop in root.EnumerateObject())
                {
                    if (prop.Name.Equals("success", StringComparison.OrdinalIgnoreCase))
                    {
                        if (prop.Value.ValueKind == JsonValueKind.True) return true;
                        if (prop.Value.ValueKind == JsonValueKind.False) return false;
                        if (prop.Value.ValueKind == JsonValueKind.String &&
                            bool.TryParse(prop.Value.GetString(), out bool b))
                            return b;
                    }
                }
            }
        }
        catch { }

        return false;
    }

    /// <summary>
    /// Builds a readable error in this order: a string "message" (matched case-sensitively), then
    /// title plus one "field: text" line per string in "errors", then detail, then title. For
    /// example {"title":"Invalid","errors":{"Name":["Required"]}} gives "Invalid\nName: Required".
    /// Blank or non-JSON bodies give null, so callers supply their own fallback text.
    /// </summary>
    private static string? TryExtractServerMessage(string body)
    {
        if (string.IsNullOrWhiteSpace(body))
            return null;

        try
        {
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;

            if (root.ValueKind == JsonValueKind.Object)
            {
                // Try explicit "message" field
                if (root.TryGetProperty("message", out var msgElem) &&
                    msgElem.ValueKind == JsonValueKind.String)
                {
                    return msgElem.GetString();
                }

                // Try RFC 7807 body: title + optional detail + optional validation errors
                string? title  = root.TryGetProperty("title",  out var t) && t.ValueKind == JsonValueKind.String ? t.GetString() : null;
                string? detail = root.TryGetProperty("detail", out var d) && d.ValueKind == JsonValueKind.String ? d.GetString() : null;

                // Try ValidationProblemDetails "errors" dictionary and append a summary
                if (root.TryGetProperty("errors", out var errorsElem) &&
                    errorsElem.ValueKind == JsonValueKind.Object)
                {
                    var errorLines = new List<string>();
                    foreach (var errProp in errorsElem.EnumerateObject())
                    {
                        if (errProp.Value.ValueKind == JsonValueKind.Array)
                        {
                            foreach (var item in errProp.Value.EnumerateArray())
                            {
                                if (item.ValueKind == JsonValueKind.String)
                                    errorLines.Add($"{errProp.Name}: {item.GetString()}");
                            }
                        }
                    }
                    // An errors object with no string entries adds nothing, and the method falls
                    // back to detail or title.
                    if (errorLines.Count > 0)
                    {
                        string errSummary = string.Join("\n", errorLines);
                        return string.IsNullOrWhiteSpace(title) ? errSummary : $"{title}\n{errSummary}";
                    }
                }

                // Fall back to detail then title
                if (!string.IsNullOrWhiteSpace(detail)) return detail;
                if (!string.IsNullOrWhiteSpace(title))  return title;
            }
        }
        catch { }

        return null;
    }

    /// <summary>
    /// Only a non-blank string deviceId overwrites the stored value; parse failures and other
    /// shapes leave Preferences unchanged.
    /// </summary>
    private static void TrySaveDeviceId(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            if (root.ValueKind == JsonValueKind.Object &&
                root.TryGetProperty("deviceId", out var idElem) &&
                idElem.ValueKind == JsonValueKind.String)
            {
                string? deviceId = idElem.GetString();
                if (!string.IsNullOrWhiteSpace(deviceId))
                {
                    Preferences.Set("DeviceId", deviceId);
                }
            }
        }
        catch { }
    }
}
