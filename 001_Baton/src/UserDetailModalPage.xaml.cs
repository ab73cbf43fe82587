using CommunityToolkit.Mvvm.Messaging;
using System.Net.Http;
using System.Text.Json;
#if ANDROID
using Android.Provider;
#endif
using Baton.Model.Contracts;
using Baton.Organization;
using Baton.Realtime;
using Baton.SQLite;
using Microsoft.Maui.ApplicationModel;
using Application = Microsoft.Maui.Controls.Application;
using Page = Microsoft.Maui.Controls.Page;


namespace Baton;
public partial class UserDetailModalPage : ContentPage
{
    
    private readonly HttpClient _httpClient;
    private readonly BatonChat _rt;
    private readonly SQLiteDbContext _local;
    private readonly global::Baton.Model.Bundles.UserModel _user;

    public UserDetailModalPage(Model.Bundles.UserModel user, HttpClient httpClient, BatonChat rt, SQLiteDbContext local)
    {
        InitializeComponent();

        _httpClient = httpClient;
        _rt = rt;
        _local = local;

        _user = user;

        NameLabel.Text = user.UserName;
        DeptLabel.Text = user.Dept;
        // An empty or null team shows nothing, not a bare suffix.
        TeamLabel.Text = string.IsNullOrEmpty(user.Team) ? string.Empty : user.Team + "팀";
        PositionLabel.Text = user.Position;
        GradeLabel.Text = user.Grade;
        OfficePhoneLabel.Text = user.Office;
        MobilePhoneLabel.Text = user.Mobile;
        EmailLabel.Text = user.Email;
        DutyLabel.Text = user.Duty;

        // This is fire-and-forget from the constructor. All exceptions are handled inside
        // LoadProfileImage.
        LoadProfileImage(user.UserId);
    }

    private async void LoadProfileImage(string userId)
    {
        try
        {
            // 기본 이미지 설정 (동기 I/O 대신 문자열로 설정)
            ProfileImage.Source = "default_user_image.jpg";

            ImageLoadingIndicator.IsVisible = true;
            ImageLoadingIndicator.IsRunning = true;

            var imageUrl = $"Baton/UserImage?userId={userId}";
            byte[] imageBytes = await _httpClient.GetByteArrayAsync(imageUrl);

            // 유효성 검사 (에러 응답이나 너무 작은 데이터는 무시)
            if (imageBytes != null && imageBytes.Length > 100)
            {
                // The factory returns a new stream over the same bytes each time, so the source
                // can be read more than once.
                ProfileImage.Source = ImageSource.FromStream(() => new MemoryStream(imageBytes));
            }
        }
        catch (Exception)
        {
            // 실패 시 기본 이미지 유지
        }
        finally
        {
            // This runs on success and on failure, so the indicator never stays spinning.
            ImageLoadingIndicator.IsRunning = false;
            ImageLoadingIndicator.IsVisible = false;
        }
    }




    private async void OnOfficePhoneCallClicked(object sender, EventArgs e)
    {
        try
        {
            string phoneNumber = OfficePhoneLabel.Text.Replace("전화번호:", "").Trim();
            if (!string.IsNullOrWhiteSpace(phoneNumber))
            {
                PhoneDialer.Open(phoneNumber);
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ERROR] 전화 걸기 실패: {ex.Message}");
            await DisplayAlert("오류", "전화 걸기에 실패했습니다.", "확인");
        }
    }

    private async void OnMobilePhoneCallClicked(object sender, EventArgs e)
    {
        try
        {
            string phoneNumber = MobilePhoneLabel.Text.Replace("휴대폰:", "").Trim();
            if (!string.IsNullOrWhiteSpace(phoneNumber))
            {
                PhoneDialer.Open(phoneNumber);
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ERROR] 전화 걸기 실패: {ex.Message}");
            await DisplayAlert("오류", "전화 걸기에 실패했습니다.", "확인");
        }
    }

    private async void CloseButton_Clicked(object sender, EventArgs e)
    {
        await Navigation.PopModalAsync();
    }

    private void OnProfileImageTapped(object sender, EventArgs e)
    {
        if (ProfileImage.Source != null)
        {
            // The preview receives the current source, which is either the default image or the
            // downloaded one.
            Navigation.PushModalAsync(new ImagePreviewPage(ProfileImage.Source));
        }
    }

    private async void SaveButton_Clicked(object sender, EventArgs e)
    {
        try
        {
#if ANDROID
            var intent = new Android.Content.Intent(Android.Content.Intent.ActionInsert);
            intent.SetType(ContactsContract.Contacts.ContentType);
            // Each Replace only removes a prefix if the label text contains one. The labels are
            // filled straight from the user fields.
            intent.PutExtra(ContactsContract.Intents.Insert.Name, NameLabel.Text.Replace("이름:", "").Trim());
            intent.PutExtra(ContactsContract.Intents.Insert.Phone, MobilePhoneLabel.Text.Replace("휴대폰:", "").Trim());
            intent.PutExtra(ContactsContract.Intents.Insert.Email, EmailLabel.Text.Replace("이메일:", "").Trim());
            intent.PutExtra(ContactsContract.Intents.Insert.Company, DeptLabel.Text.Replace("부서:", "").Trim());
            var context = Android.App.Application.Context;
            // NewTask is required because the activity is started from the application context,
            // not from an activity.
            intent.SetFlags(Android.Content.ActivityFlags.NewTask);
            context.StartActivity(intent);
#else
            throw new PlatformNotSupportedException("Android only");
#endif
        }
        catch (Exception ex)
        {
            await DisplayAlert("오류", $"연락처 앱 열기에 실패했습니다: {ex.Message}", "확인");
        }
    }

    private async void OnMobileMessageClicked(object sender, EventArgs e)
    {
        try
        {
            string phoneNumber = MobilePhoneLabel.Text.Replace("휴대폰:", "").Trim();
            // Only digits are kept for SMS, so separators and a leading '+' are dropped.
            phoneNumber = new string(phoneNumber.Where(char.IsDigit).ToArray());

            // A number with no digits opens no composer.
            if (!string.IsNullOrWhiteSpace(phoneNumber))
            {
                await Microsoft.Maui.ApplicationModel.Communication.Sms.ComposeAsync(new Microsoft.Maui.ApplicationModel.Communication.SmsMessage(string.Empty, phoneNumber));
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ERROR] 메시지 전송 실패: {ex.Message}");
            await DisplayAlert("오류", "메시지 전송에 실패했습니다.", "확인");
        }
    }

    private async void DM_Clicked(object sender, EventArgs e)
    {
        // 로그인 ID(내 LogonId) 읽어서 DmKeyHex 계산
        var myLogonId = Preferences.Get("LogonId", string.Empty);
        // Without a stored LogonId the DM key cannot be computed, so the flow stops.
        if (string.IsNullOrWhiteSpace(myLogonId))
        {
            await DisplayAlert("오류", "로그인 정보가 없습니다.", "확인");
            return;
        }

        var userId = _user.UserId;
        if (string.IsNullOrWhiteSpace(userId))
        {
            await DisplayAlert("오류", "사용자 식별자가 없습니다.", "확인");
            return;
        }

        // Only the text before the first underscore is kept. If there is no underscore, the whole
        // ID is used.
        var usrId = userId.Split('_', StringSplitOptions.None)[0].Trim();
        
        if (string.IsNullOrWhiteSpace(usrId))
        {
            await DisplayAlert("오류", "새올 UsrId 추출 실패", "확인");
            return;
        }

        string? targetLogonId = null;
        try
        {
            // ★ 전역 SQLite에서 로컬 프로필 캐시 조회 (서버 호출 없음)
            var prof = await _local.FindUserProfileByUsrIdAsync(usrId);
            // The target's LogonId comes only from the local profile cache. If no profile is
            // cached, the DM stops here without calling the server.
            if (prof == null)
            {
                await DisplayAlert("안내", $"{_user.UserName}({usrId}) 채팅 계정이 없습니다.", "확인");
                return;
            }
            targetLogonId = prof.LogonId;
        }
        catch (Exception ex)
        {
            await DisplayAlert("오류", $"프로필 조회 중 오류", "확인");
            return;
        }

        if (string.IsNullOrWhiteSpace(targetLogonId))
        {
            await DisplayAlert("오류", "상대 LogonId를 확인할 수 없습니다.", "확인");
            return;
        }

        // 동일 유저 DM 차단
        if (string.Equals(myLogonId, targetLogonId, StringComparison.OrdinalIgnoreCase))
        {
            await DisplayAlert("안내", "자기 자신과의 DM은 생성할 수 없습니다.", "확인");
            return;
        }

        try
        {
            var dmKeyHex = ComputeDmKeyHex(myLogonId, targetLogonId);

            // 로컬에 같은 DmKeyHex가 있으면 → 기존 방으로 이동
            var cachedRooms = await _local.GetRoomsOrderedAsync(size: 200);
            RoomLocal? existing = null;
            foreach (var r in cachedRooms)
            {
                // A cached room matches only if it is a DM and has a non-empty key. Only the first
                // 200 rooms returned by GetRoomsOrderedAsync are searched. If no match is found
                // there, the server is asked to create or look up the room.
                if (r.RoomType == (byte)RoomType.Dm &&
                    !string.IsNullOrEmpty(r.DmKeyHex) &&
                    string.Equals(r.DmKeyHex, dmKeyHex, StringComparison.OrdinalIgnoreCase))
                {
                    existing = r;
                    break;
                }
            }

            Guid targetRoomId;
            string? roomName;

            if (existing != null)
            {
                targetRoomId = existing.RoomId;
                // 기존 방 이름은 상대 이름으로 바꿔두면 UX가 좋아짐
                // 실제 UI 표시는 Shell 네비에서 roomName 파라미터로 내려줌
                // 캐시에 있는 Name은 PC처럼 겹칠 수 있으니 참고용으로만 사용
                roomName = _user.UserName ?? "대화";
            }
            else
            {

                var content = new StringContent(
                    JsonSerializer.Serialize(new
                    {
                        myLogonId = myLogonId,
                        targetLogonId = targetLogonId,     // ✅ DmKeyHex는 SHA256(at|url)라서 역산 불가 -> 반드시 상대 LogonId 필요
                        displayName = myLogonId            // (선택) 공백 허용 안 할 거니까 항상 보낸다
                    }, _jsonOpt),
                    System.Text.Encoding.UTF8,
                    "application/json"
                );


                // 서버 DM 방 생성/조회
                using var resp = await _httpClient.PostAsync("ChatRelay/rooms/dm", content);
                if (!resp.IsSuccessStatusCode)
                {
                    var raw = await resp.Content.ReadAsStringAsync();
                    await DisplayAlert("오류", "DM 방 생성/조회 실패", "확인");
                    return;
                }

                var json = await resp.Content.ReadAsStringAsync();
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;

                // roomId, roomType, createdBy, createdAt and lastServerSeq are required. If one is
                // missing or has the wrong type, an exception is thrown and the outer catch shows
                // the generic entry error.
                targetRoomId = root.GetProperty("roomId").GetGuid();
                var roomTypeByte = root.GetProperty("roomType").GetByte();
                roomName = root.TryGetProperty("name", out var nameEl) && nameEl.ValueKind != JsonValueKind.Null
                    ? nameEl.GetString()
                    : null;
                var createdBy = root.GetProperty("createdBy").GetString() ?? myLogonId;
                var createdAt = root.GetProperty("createdAt").GetDateTime();
                var lastServerSeq = root.GetProperty("lastServerSeq").GetInt64();

                var lastPreview = root.TryGetProperty("lastMessagePreview", out var pv) && pv.ValueKind != JsonValueKind.Null
                    ? pv.GetString()
                    : null;

                DateTime? lastTs = null;
                if (root.TryGetProperty("lastMessageTs", out var ts) && ts.ValueKind == JsonValueKind.String)
                {
                    // An unparsable timestamp leaves lastTs null and does not abort.
                    if (DateTime.TryParse(ts.GetString(), out var parsed)) lastTs = parsed;
                }

                // 서버가 dmKey(Base64)를 내려주면 로컬 캐시에도 저장 (일관성이 좋아짐)
                string? serverDmKeyHex = null;
                if (root.TryGetProperty("dmKey", out var dmKeyEl) && dmKeyEl.ValueKind == JsonValueKind.String)
                {
                    try
                    {
                        var dmKeyBase64 = dmKeyEl.GetString();
                        if (!string.IsNullOrWhiteSpace(dmKeyBase64))
                        {
                            var dmKeyBytes = Convert.FromBase64String(dmKeyBase64);
                            // The server key is converted to lowercase hex so it has the same form
                            // as ComputeDmKeyHex output. If the key is absent, blank or not valid
                            // Base64, the value stays null and the locally computed key is stored
                            // instead.
                            serverDmKeyHex = Convert.ToHexString(dmKeyBytes).ToLowerInvariant();
                        }
                    }
                    catch { /* ignore */ }
                }

                // 로컬 캐시에 저장
                var room = new RoomLocal
                {
                    RoomId = targetRoomId,
                    RoomType = roomTypeByte,
                    Name = roomName,
                    CreatedBy = createdBy,
                    CreatedAt = createdAt,
                    LastServerSeq = lastServerSeq,
                    LastMessagePreview = lastPreview,
                    LastMessageTs = lastTs,
                    DmKeyHex = serverDmKeyHex ?? dmKeyHex
                };
                await _local.UpsertRoomAsync(room);

                // The other user's name is preferred over the server's room name for display. "대화"
                // is used only when both are null.
                roomName = _user.UserName ?? roomName ?? "대화";
            }

            // A connect or join failure is swallowed, so navigation to the chat page still
            // happens.
            try
            {
                // The hub URL is resolved against the HttpClient BaseAddress.
                if (!_rt.IsConnected)
                    await _rt.ConnectAsync(new Uri(_httpClient.BaseAddress, "chatHub").ToString());
                await _rt.JoinRoomAsync(targetRoomId);
            }
            catch (Exception)
            {
                // 연결/입장 실패해도 채팅방 이동은 계속 진행
            }

            // 채팅방 이동
            await MainThread.InvokeOnMainThreadAsync(async () =>
            {
                try
                {
                    // ✅ UserDetailModalPage가 "모달"이든 "push"든, ChatPage로 navigation 하려면 먼저 닫아줘야 함
                    if (Microsoft.Maui.Controls.Application.Current?.MainPage?.Navigation?.ModalStack?.Contains(this) == true)
                    {
                        await Navigation.PopModalAsync(animated: false);
                    }

                    // roomName goes to the chat page as a navigation parameter. It is not taken
                    // from the cached Name.
                    await Shell.Current.GoToAsync("Chat", new Dictionary<string, object>
                    {
                        ["roomId"] = targetRoomId,
                        ["roomName"] = roomName
                    });
                }
                catch (Exception)
                {
                    await DisplayAlert("오류", "채팅방 이동 실패", "확인");
                }
            });

        }
        catch (Exception ex)
        {
            await DisplayAlert("오류", "1:1 대화 진입 중 오류가 발생했습니다.", "확인");
        }
    }

    /// <summary>
    /// Both IDs are trimmed, lowercased and put in ordinal order, so the key is the same whichever
    /// side opens the DM. For example, ("Kim", "lee") and ("lee", "Kim") both hash "kim|lee". The
    /// result is always 64 lowercase hex characters.
    /// </summary>
    private static string ComputeDmKeyHex(string a, string b)
    {
        var A = a.Trim().ToLowerInvariant();
        var B = b.Trim().ToLowerInvariant();

        // ordinal 기준으로 정렬해서 "at|url"을 만들고 SHA256(UTF8)로 해시
        string sorted1;
        string sorted2;

        if (string.CompareOrdinal(A, B) <= 0) { sorted1 = A; sorted2 = B; }
        else { sorted1 = B; sorted2 = A; }

        var s = sorted1 + "|" + sorted2;

        using var sha = System.Security.Cryptography.SHA256.Create();
        var hash = sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(s));
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    /// <summary>
    /// Web defaults give camelCase names. The anonymous object's members are already camelCase, so
    /// the JSON keys are the same either way.
    /// </summary>
    private static readonly JsonSerializerOptions _jsonOpt = new JsonSerializerOptions(JsonSerializerDefaults.Web)
    {
        PropertyNameCaseInsensitive = true
    };

}
