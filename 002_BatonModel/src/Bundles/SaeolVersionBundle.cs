/*
 * Holds departments as tree nodes, users grouped by a string key, and sync logs for both; every
 * property starts null until assigned.
 */
using System.Collections.Generic;
using Baton.Model.SaeolOracle;
using Baton.Model.Logging;

namespace Baton.Model.Bundles;

public class SaeolVersionBundle
{
    public IEnumerable<TreeModel> Departments { get; set; }
    public Dictionary<string, List<CMMTNUSER>> UsersByDept { get; set; }
    public IEnumerable<SyncLog> DeptLogs { get; set; }
    public IEnumerable<SyncLog> UserLogs { get; set; }
}
