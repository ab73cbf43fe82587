/*
 * Groups four lists of TableVersion records, one per synced table, each started empty so items can
 * be added without a null check.
 */
using System.Collections.Generic;
using Baton.Model.OnnaraCubird;
using Baton.Model.Versioning;

namespace Baton.Model.Bundles;

public class OnnaraVersionItemsBundle
{
    public List<TableVersion> OrgInfoVersions { get; set; } = new();
    public List<TableVersion> OrgTeamVersions { get; set; } = new();
    public List<TableVersion> UserInfoVersions { get; set; } = new();
    public List<TableVersion> UserInfoDetailVersions { get; set; } = new();
}
