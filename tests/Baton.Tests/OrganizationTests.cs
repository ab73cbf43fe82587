/*
 * Checks the home screen's profile and department tree, the user detail modal's calls, texts and
 * DM button, and creating a DM with a new peer. Each test seeds the harness server, logs in and
 * taps through the department list. Server data read with app.Read is the reference for what the
 * app shows.
 */
using Baton.Model.Bundles;
using Baton.Model.Contracts;
using Xunit;

namespace Baton.Tests;

public sealed class OrganizationTests
{
    [Fact]
    public async Task Home_shows_my_profile_and_departments_and_a_tapped_person_opens_with_data_and_photo()
    {
        // A person whose id merely starts with the login id, listed first, is not my profile.
        await using var app = await AppHarness.StartAsync(s => s.Users.Insert(0, new UserModel { UserId = "KIMCSA_009", UserName = "김철상", Dept = "도로과" }));
        var home = await app.LoginToHomeAsync();

        Assert.Contains("Label 김철수\nLabel 기획감사실", home);
        // Exactly one cached photo with the my_profile_ prefix must exist, and its bytes must
        // equal the server's photo for the logged-in user.
        var photo = Directory.GetFiles(Path.Combine(app.DataDir, "cache"), "my_profile_*.jpg").Single();
        Assert.Contains("Image: " + photo, home);
        Assert.Equal(app.Read(s => s.Photos["KIMCS_001"]), File.ReadAllBytes(photo));
        // Before any tap, only the top-level departments are listed.
        Assert.Contains("#1 Label 기획감사실 (tap)\n  #2 Label 행정복지국 (tap)\n  #3 Label 건설교통국 (tap)\nCollectionView", home);

        var expanded = await app.Run("tap 기획감사실");
        // Tapping a department shows its sub-departments under it and lists its 3 members. Tapping
        // a sub-department then narrows the list to its 2.
        Assert.Contains("#2 Label 기획팀 (tap)\n  #3 Label 감사팀 (tap)\n  #4 Label 행정복지국", expanded);
        Assert.Contains("CollectionView: 3 items\n  #1 Label 김철수 (tap)\n     Label 팀장 (tap)\n  #2 Label 이영희 (tap)", expanded);
        Assert.Contains("#3 Label 강서연 (tap)", expanded);
        Assert.Contains("CollectionView: 2 items\n  #1 Label 김철수 (tap)\n     Label 팀장 (tap)\n  #2 Label 이영희 (tap)", await app.Run("tap 기획팀"));

        await app.Run("tap 이영희");
        // The detail is read only once the photo has loaded from its stream.
        var detail = await app.WaitFor("ProfileImage: (image from stream)");
        Assert.Contains("=== UserDetailModalPage", detail);
        foreach (var text in new[] { "기획감사실", "기획팀", "주무관", "이영희", "061-350-1102", "010-2345-1102", "leeyh@hanbit.go.kr", "예산 편성 및 조정" })
            Assert.Contains("Label " + text, detail);
    }

    [Fact]
    public async Task User_detail_dials_texts_and_opens_the_existing_DM_with_its_messages()
    {
        await using var app = await AppHarness.StartAsync();
        await app.LoginToHomeAsync();
        await app.Run("tap 기획감사실");
        await app.Run("tap 이영희");

        await app.Run("tap 061-350-1102");
        await app.Run("tap 010-2345-1102");
        await app.Run("tap icon_sms.png");
        // Both numbers are dialled as shown, while the text goes to the mobile number with its
        // dashes removed.
        Assert.Equal(new[] { "061-350-1102", "010-2345-1102" }, app.Phone.Dialed);
        Assert.Equal("01023451102", Assert.Single(Assert.Single(app.Phone.Texted).Recipients));

        await app.Run("tap 1:1 대화");
        var chat = await app.WaitFor("MessagesView: 4 items");
        Assert.Contains("=== ChattingPage \"이영희\"", chat);
        // Every server message of the seeded DM appears, so the existing room is opened.
        foreach (var m in app.Read(s => s.Messages.Where(m => m.RoomId == AppHarness.SeedDm).Select(m => m.Content).ToList()))
            Assert.Contains(m, chat);
    }

    [Fact]
    public async Task DM_to_a_new_peer_creates_the_room_on_the_server_and_a_person_without_chat_account_gets_a_notice()
    {
        await using var app = await AppHarness.StartAsync();
        await app.LoginToHomeAsync();

        await app.Run("tap 건설교통국");
        await app.Run("tap 도로과");
        await app.Run("tap 한수빈");
        await app.Run("tap 1:1 대화");
        // A person with no chat account gets a notice instead of a room.
        await app.AnswerAsync("채팅 계정이 없습니다.");
        Assert.Contains("=== MainPage", await app.Run("tap 닫기"));

        await app.Run("tap 행정복지국");
        await app.Run("tap 총무과");
        await app.Run("tap 박지훈");
        await app.Run("tap 1:1 대화");
        await app.WaitFor("=== ChattingPage \"박지훈\"");
        // The server now holds a DM whose members are the user and the new peer.
        var dms = app.Read(s => s.Rooms.Where(r => r.RoomType == (byte)RoomType.Dm)
            .Select(r => string.Join(",", r.Members.Select(m => m.UserId).Order())).ToList());
        Assert.Contains("kimcs,parkjh", dms);
    }
}
