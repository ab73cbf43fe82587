/*
 * Carries one snapshot of organization, team and user data along with the sync log entries for
 * each of those four tables, plus a tree list. Only Tree starts non-null, so every other property
 * stays null until a caller assigns it.
 */
using System.Collections.Generic;
using Baton.Model.OnnaraCubird;
using Baton.Model.Versioning;
using Baton.Model.Logging;

namespace Baton.Model.Bundles;

public class OnnaraVersionBundle
{
    public IEnumerable<ComOrganizationInfo> OrgInfo { get; set; }
    public IEnumerable<ComOrgTeam> OrgTeam { get; set; }
    /// <summary>
    /// Each string key maps to a list, so one key can group many users.
    /// </summary>
    public Dictionary<string, List<ComUserInfo>> UserByDept { get; set; }
    public Dictionary<string, List<ComUserInfo>> UserByTeam { get; set; }
    public Dictionary<string, ComUserInfoDetail> UserDetail { get; set; }

    public IEnumerable<SyncLog> OrgInfoLogs { get; set; }
    public IEnumerable<SyncLog> OrgTeamLogs { get; set; }
    public IEnumerable<SyncLog> UserInfoLogs { get; set; }
    public IEnumerable<SyncLog> UserInfoDetailLogs { get; set; }

    public List<TreeModel> Tree { get; set; } = new();

}
