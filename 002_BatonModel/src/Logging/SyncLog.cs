/*
 * Records one change to one table row under a version id: action, old and new data, and changed
 * columns. OldData and NewData may stay null.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace Baton.Model.Logging;

public class SyncLog
{
    [Key]
    public int LogId { get; set; }
    public string TableName { get; set; } = "";
    public string PrimaryKeyValue { get; set; } = "";
    public string Action { get; set; } = "";
    public string? OldData { get; set; }
    public string? NewData { get; set; }
    public string? ChangedColumns { get; set; } = "";
    public DateTime LogDate { get; set; }
    public int VersionId {get; set;}
}
