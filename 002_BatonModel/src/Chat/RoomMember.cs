/*
 * Maps the chat_room_member table. The composite key of RoomId and UserId allows one row per user
 * per room. Each row holds the member's role, join and leave times, active flag, read position and
 * per-member settings such as mute, pin, archive and hide times.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json.Serialization;
using Microsoft.EntityFrameworkCore;

namespace Baton.Model.Chat
{
    /// <summary>
    /// The (RoomId, IsActive) index serves queries that filter a room's members by the active flag.
    /// </summary>
    [Table("chat_room_member")]
    [PrimaryKey(nameof(RoomId), nameof(UserId))]
    [Index(nameof(UserId))]
    [Index(nameof(RoomId))]
    [Index(nameof(RoomId), nameof(IsActive))]
    public class RoomMember
    {
        [Column("room_id", TypeName = "binary(16)")]
        public Guid RoomId { get; set; }

        [Required, MaxLength(64), Column("user_id")]
        public string UserId { get; set; } = null!;

        [Column("role", TypeName = "smallint")]
        public short Role { get; set; }

        [Precision(6), Column("joined_at")]
        public DateTime JoinedAt { get; set; }

        [Precision(6), Column("left_at")]
        public DateTime? LeftAt { get; set; }

        [Column("is_active")]
        public bool IsActive { get; set; }

        /// <summary>
        /// Not nullable, so it reads 0 until set.
        /// </summary>
        [Column("last_read_server_seq")]
        public long LastReadServerSeq { get; set; }

        [Precision(6), Column("mute_until")]
        public DateTime? MuteUntil { get; set; }

        [Column("pinned_order")]
        public int? PinnedOrder { get; set; }

        [Precision(6), Column("last_seen_at")]
        public DateTime? LastSeenAt { get; set; }

        /// <summary>
        /// Nullable, so a member with no value differs from one whose value is 0.
        /// </summary>
        [Column("cleared_upto_seq")]
        public long? ClearedUptoSeq { get; set; }

        [Precision(6), Column("archived_at")]
        public DateTime? ArchivedAt { get; set; }

        [Precision(6), Column("hidden_until")]
        public DateTime? HiddenUntil { get; set; }

        /// <summary>
        /// JsonIgnore stops System.Text.Json from serializing this back-reference. Without it,
        /// serialization could loop through Room.Members back to this member.
        /// </summary>
        [ForeignKey(nameof(RoomId))]
        [JsonIgnore]
        public Room Room { get; set; }
    }
}
