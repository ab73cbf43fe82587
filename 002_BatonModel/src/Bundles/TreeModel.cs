/*
 * Describes one department-tree node: its identity, parent link, source system, headcount, rank
 * and change flags, with child nodes nested in SubDepts to form the tree.
 */
using System.ComponentModel.DataAnnotations.Schema;
using Baton.Model.Bundles;
using Microsoft.EntityFrameworkCore;

namespace Baton.Model.Bundles;

public class TreeModel
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? ParentId { get; set; }

    public string? ParentDisplayName { get; set; }
    public string? Category { get; set; }
    public SourceSystem Source { get; set; }
    public int? EmployeeCount { get; set; }

    public string? DepRank { get; set; }
    public bool? IsChanged { get; set; }
    public List<string>? ChangedColumns { get; set; }
    public List<TreeModel> SubDepts { get; set; } = new List<TreeModel>();

    public int Level { get; set; }
    public bool IsExpanded { get; set; } = false;

    /// <summary>
    /// True only when SubDepts is non-null and holds at least one node; the null check is needed
    /// because the setter accepts null despite the empty-list default.
    /// </summary>
    public bool HasChildren => SubDepts != null && SubDepts.Any();
}
