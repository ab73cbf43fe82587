/*
 * Lets a user set a new password for a given logon ID. The button handler checks that both entries
 * match, then posts the new password as JSON to the server. On a success status it shows an alert
 * and replaces the first window's root page with a loading page, passing on the same HttpClient
 * and local database context. Any exception or non-success status counts as failure.
 */
using Baton.SQLite;
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Maui.Controls;

namespace Baton;

public partial class FirstTimePasswordChangePage : ContentPage
{
    private string _logonId;
    private readonly HttpClient _httpClient;
    private readonly SQLiteDbContext _local;

    public FirstTimePasswordChangePage(string logonId, HttpClient httpClient, SQLiteDbContext local)
    {
        InitializeComponent();
        _logonId = logonId;
        _httpClient = httpClient;
        _local = local;
    }

    private async void OnChangePasswordClicked(object sender, EventArgs e)
    {
        string newPassword = newPasswordEntry.Text;
        string confirmPassword = confirmPasswordEntry.Text;

        // Only equality is checked, so two identical values, including two empty fields, go on to
        // the server request.
        if (newPassword != confirmPassword)
        {
            await DisplayAlert("오류", "비밀번호가 일치하지 않습니다.", "확인");
            return;
        }

        bool success = await ChangePasswordAsync(_logonId, newPassword);
        if (success)
        {
            await DisplayAlert("성공", "비밀번호가 변경되었습니다.", "확인");
            var newPage = new LoadingPage(_httpClient, _local);
            // Replacing the window's root page, rather than pushing a page, leaves no way back
            // here; if no window exists, nothing happens after the alert.
            var window = Microsoft.Maui.Controls.Application.Current?.Windows.FirstOrDefault();
            if (window != null)
            {
                window.Page = newPage;
            }
        }
        else
        {
            await DisplayAlert("실패", "비밀번호 변경에 실패했습니다.", "확인");
        }
    }

    private async Task<bool> ChangePasswordAsync(string logonId, string newPassword)
    {
        try
        {
            var changePasswordData = new
            {
                LogonId = logonId,
                NewPassword = newPassword
            };

            var jsonContent = new StringContent(
                JsonConvert.SerializeObject(changePasswordData),
                Encoding.UTF8,
                "application/json");

            // The relative path resolves against the client's BaseAddress, and the body serializes
            // as LogonId and NewPassword properties.
            var response = await _httpClient.PostAsync("Baton/ChangePassword", jsonContent);
            return response.IsSuccessStatusCode;
        }
        catch (Exception)
        {
            return false;
        }
    }
}
