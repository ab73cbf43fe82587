/*
 * Maps the chat_room table, keyed by a Guid stored as binary(16). It tracks the last server
 * sequence and the last message preview and time, and owns its RoomMember rows.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace Baton.Model.Chat;

/// <summary>
/// The unique DmKey index stops two rooms from sharing one DmKey value.
/// </summary>
[Table("chat_room")]
[Index(nameof(LastMessageTs))]
[Index(nameof(LastServerSeq))]
[Index(nameof(DmKey), IsUnique = true)]
public class Room
{
    [Key]
    [Column("room_id", TypeName = "binary(16)")]
    public Guid RoomId { get; set; }

    [Column("room_type")]
    public byte RoomType { get; set; }

    [MaxLength(200), Column("name")]
    public string? Name { get; set; }

    [Required, MaxLength(64), Column("created_by")]
    public string CreatedBy { get; set; } = null!;

    [Precision(6), Column("created_at")]
    public DateTime CreatedAt { get; set; }

    [Column("last_server_seq")]
    public long LastServerSeq { get; set; }

    [MaxLength(500), Column("last_message_preview")]
    public string? LastMessagePreview { get; set; }

    [Precision(6), Column("last_message_ts")]
    public DateTime? LastMessageTs { get; set; }

    /// <summary>
    /// These have no Column attribute, so EF Core maps them to columns named by its own
    /// conventions.
    /// </summary>
    public byte[]? MetaEtag { get; set; }
    public byte[]? MembersEtag { get; set; }

    /// <summary>
    /// Not nullable and has no default, so it holds DateTime.MinValue until set.
    /// </summary>
    public DateTime UpdatedAt { get; set; }

    [Column("dm_key", TypeName = "varbinary(32)"), MaxLength(32)]
    public byte[]? DmKey { get; set; }

    /// <summary>
    /// Paired with RoomMember.Room so both navigations describe one relationship.
    /// </summary>
    [InverseProperty(nameof(RoomMember.Room))]
    public ICollection<RoomMember> Members { get; set; } = new List<RoomMember>();
}
