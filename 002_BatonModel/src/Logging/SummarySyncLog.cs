/*
 * Records one summarized sync change for a table under a version id: diffed column, count, key
 * values, and old and new data. Every string starts empty rather than null.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace Baton.Model.Logging;

public class SummarySyncLog
{
    [Key]
    public int SummarySyncLogId { get; set; }
    public int VersionId { get; set; }
    public string TableName { get; set; } = "";
    public string DiffColumn { get; set; } = "";
    public int Count { get; set; }
    public string PrimaryKeyValues { get; set; } = "";
    public string OldData { get; set; } = "";
    public string NewData { get; set; } = "";
    public DateTime LogDate { get; set; }
}
