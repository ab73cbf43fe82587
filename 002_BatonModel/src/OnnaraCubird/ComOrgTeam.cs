/*
 * Maps the com_org_team table, keyed by TeamId, with organization id, name, parent team id, order,
 * level and description. Every column but the key is nullable, and IsDeleted is a string rather
 * than a bool.
 */
using System.ComponentModel.DataAnnotations.Schema;
using System.ComponentModel.DataAnnotations;

namespace Baton.Model.OnnaraCubird;

[Table("com_org_team")]
public class ComOrgTeam
{
    [Column("orgid")]
    public string? OrgId { get; set; }

    [Key]
    [Column("teamid")]
    public string TeamId { get; set; } = null!;

    [Column("teamname")]
    public string? TeamName { get; set; }

    [Column("parentteamid")]
    public string? ParentTeamId { get; set; }

    [Column("teamorder")]
    public int? TeamOrder { get; set; }

    [Column("isdeleted")]
    public string? IsDeleted { get; set; }

    [Column("teamlevel")]
    public int? TeamLevel { get; set; }

    [Column("teamdesc")]
    public string? TeamDesc { get; set; }
}
