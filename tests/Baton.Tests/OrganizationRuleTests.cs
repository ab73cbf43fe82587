/*
 * Checks how the view model flattens a department tree. RefreshDepartments walks the root's
 * children depth first and descends only into expanded nodes. It records each listed node's level
 * and parent name, and a null root clears the list.
 */
using Baton.Model.Bundles;
using Baton.ViewModels;
using Xunit;

namespace Baton.Tests;

public sealed class OrganizationRuleTests
{
    /// <summary>
    /// Builds a node whose id and name are both the given name.
    /// </summary>
    private static TreeModel Node(string name, params TreeModel[] subs) => new() { Id = name, Name = name, SubDepts = subs.ToList() };

    [Fact]
    public void Department_tree_lists_only_expanded_branches_depth_first_with_levels()
    {
        var team = Node("총무팀");
        var admin = Node("행정과", team, Node("민원팀"));
        var build = Node("건설과", Node("도로팀"));
        var root = Node("군청", admin, build);
        var vm = new OrganizationViewModel();

        vm.RefreshDepartments(root);
        // The root itself is never listed, and collapsed branches show only their top node.
        Assert.Equal(new[] { "행정과", "건설과" }, vm.Departments.Select(d => d.Name));

        admin.IsExpanded = true;
        team.IsExpanded = true; // no children: nothing more to show
        vm.RefreshDepartments(root);
        Assert.Equal(new[] { "행정과", "총무팀", "민원팀", "건설과" }, vm.Departments.Select(d => d.Name));
        Assert.Equal(new[] { 0, 1, 1, 0 }, vm.Departments.Select(d => d.Level));
        Assert.Equal("행정과", vm.Departments[1].ParentDisplayName);

        vm.RefreshDepartments(null);
        Assert.Empty(vm.Departments);
    }
}
