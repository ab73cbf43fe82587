/*
 * Wraps a list of SyncLog entries that starts empty.
 */
using System.Collections.Generic;

namespace Baton.Model.Logging;

public class SyncLogsViewModel
{
    public List<SyncLog> SyncLogs { get; set; } = new List<SyncLog>();
}
