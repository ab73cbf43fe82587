/*
 * Drives the app through the test harness to check the board tab: paging of posts, switching
 * category tabs, reloading after a font-size change, and a post's detail modal with its
 * attachment. Each test starts a fresh harness and logs in. It then checks the screen dump that
 * each command or wait returns. Posts are counted by their date label lines.
 */
using Xunit;

namespace Baton.Tests;

public sealed class BoardTests
{
    private const string File1035 = "하반기_직무교육_일정.txt";

    /// <summary>
    /// Counts the lines of a screen dump that carry the post date label, which gives one per listed
    /// post.
    /// </summary>
    private static int Posts(string screen) => screen.Split('\n').Count(l => l.Contains("Label 등록일자:"));

    [Fact]
    public async Task Board_pages_posts_by_30_switches_tabs_and_reloads_from_the_first_page_on_a_font_change()
    {
        await using var app = await AppHarness.StartAsync();
        await app.LoginToHomeAsync();

        await app.Run("tab 게시판");
        var board = await app.WaitFor("Button [더 보기]");
        Assert.Contains("Button [공지사항]\nButton [경조사]", board);
        // The first page holds 30 posts. The load-more button shows because the board has more to
        // fetch.
        Assert.Equal(30, Posts(board));
        Assert.Contains("Button [더 보기]", board);

        // A second tap before the page arrives does not load that page twice.
        await Task.WhenAll(app.Run("tap 더 보기"), app.Run("tap 더 보기"));
        board = app.Phone.Screen();
        // The second page adds the 5 remaining posts, for 35 in all. With nothing left to fetch,
        // the load-more button goes away.
        Assert.Equal(35, Posts(board));
        Assert.DoesNotContain("더 보기", board);

        await app.Run("tab 설정");
        // The font-size slider in settings is expected to make the board reload. Returning to the
        // board therefore shows only the first 30 again, with the button back.
        await app.Run("slide 14");
        board = await app.Run("tab 게시판");
        Assert.Equal(30, Posts(board));
        Assert.Contains("Button [더 보기]", board);

        // The page that was asked for before the tab changed stays out of the new tab's list.
        await Task.WhenAll(app.Run("tap 공지사항"), app.Run("tap 경조사"));
        board = app.Phone.Screen();
        // The count is that of the last-tapped category alone. Its list fits in one page, so no
        // load-more button shows.
        Assert.Equal(4, Posts(board));
        Assert.Contains("[결혼] 총무과 박지훈 주무관", board);
        Assert.DoesNotContain("더 보기", board);
    }

    [Fact]
    public async Task Post_detail_shows_content_and_attachment_opens_and_downloads_it_and_closes()
    {
        await using var app = await AppHarness.StartAsync();
        await app.LoginToHomeAsync();
        await app.Run("tab 게시판");
        await app.WaitFor("Button [더 보기]");
        // The expected attachment bytes come from the harness server's data for post 1035. They
        // are compared with each file the app writes.
        var bytes = app.Read(s => s.Posts.Single(p => p.DocSeq == 1035).Files[File1035]);

        var detail = await app.Run("tap 2025년 하반기 직무교육 일정 안내");
        Assert.Contains("=== BoardDetailModalPage (modal)", detail);
        Assert.Contains("WebView ContentWebView: 2025년 하반기 직무교육 일정 안내 하반기 직무교육 일정을 첨부파일 로 안내드립니다.", detail);
        Assert.Contains($"Label 첨부파일\nLabel {File1035}\nButton [열기]\nButton [다운]", detail);

        await app.Run("tap 열기");
        var opened = Assert.Single(app.Phone.Launched);
        // Opening writes the attachment into the app's cache folder under its own name and hands
        // that path to the phone's launcher.
        Assert.Equal(Path.Combine(app.DataDir, "cache", File1035), opened);
        Assert.Equal(bytes, File.ReadAllBytes(opened));

        // Off Android there is no shared Download folder: the file is saved in the app's data folder.
        var download = Path.Combine(FileSystem.AppDataDirectory, File1035);
        await app.Run("tap 다운");
        // The download ends with a completion alert. AnswerAsync is given the saved path as the
        // text it expects in that alert.
        Assert.Equal("완료", app.Phone.Alert?.Title);
        await app.AnswerAsync(download);
        Assert.Equal(bytes, File.ReadAllBytes(download));

        var list = await app.Run("tap 닫기");
        Assert.StartsWith("=== BoardPage ===", list);
        // Closing the modal returns to the list, still showing its first page of 30.
        Assert.Equal(30, Posts(list));
    }
}
