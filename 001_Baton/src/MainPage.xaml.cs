using Baton.Loading;
using Baton.Model.Bundles;
using Baton.Realtime;
using Baton.SQLite;
using Baton.ViewModels;

namespace Baton;

/// <summary>
/// Home tab: my profile, the department tree and the people of the department last tapped.
/// </summary>
public partial class MainPage : ContentPage
{
    private readonly OrganizationViewModel _vm;
    private readonly HttpClient _httpClient;
    private readonly BatonChat _rt;
    private readonly SQLiteDbContext _local;

    public MainPage(OrganizationViewModel vm, HttpClient httpClient, BatonChat rt, SQLiteDbContext local)
    {
        InitializeComponent();
        _vm = vm;
        _httpClient = httpClient;
        _rt = rt;
        _local = local;
        BindingContext = _vm;

        // A new Shell follows each loading: the people of an earlier session's tap are not shown.
        Org.Users.Clear();
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // The profile image may have been reclaimed while the page was away.
        Org.EnsureProfileImageAlive();
        _vm.NotifyProfileImageChanged();

        _vm.RefreshDepartments(Org.OrgTreeRoot);
    }

    private void OnDepartmentTapped(object sender, TappedEventArgs e)
    {
        if ((sender as BindableObject)?.BindingContext is not TreeModel dept) return;

        dept.IsExpanded = !dept.IsExpanded;
        _vm.RefreshDepartments(Org.OrgTreeRoot);

        Org.Users.Clear();
        // A team node lists the people of its parent department whose team it is ("기획" + "팀").
        foreach (var user in Org.AllUsers.Where(u => u.Dept == dept.Name || (u.Dept == dept.ParentDisplayName && u.Team + "팀" == dept.Name)))
            Org.Users.Add(user);
    }

    private async void OnUserTapped(object sender, TappedEventArgs e)
    {
        if ((sender as BindableObject)?.BindingContext is not UserModel user) return;

        await Navigation.PushModalAsync(new UserDetailModalPage(user, _httpClient, _rt, _local));
    }
}
