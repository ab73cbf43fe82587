/*
 * Maps the chat_message table. Each message belongs to a Room through RoomId and owns any number
 * of Attachment rows. The declared indexes cover lookups by room and sequence, by sender, by room
 * and time, and by room, deletion time and sequence.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace Baton.Model.Chat;

/// <summary>
/// The unique (RoomId, ServerSeq) index lets a server sequence number appear once per room. The
/// unique (SenderId, ClientTempId) index rejects a second row with the same client temporary id
/// from one sender.
/// </summary>
[Table("chat_message")]
[Index(nameof(RoomId), nameof(ServerSeq), IsUnique = true)]
[Index(nameof(SenderId))]
[Index(nameof(SenderId), nameof(ClientTempId), IsUnique = true)]
[Index(nameof(RoomId), nameof(MessageId))]
[Index(nameof(RoomId), nameof(CreatedAt))]
[Index(nameof(RoomId), nameof(DeletedAt), nameof(ServerSeq))]
public class Message
{
    [Key]
    [Column("message_id", TypeName = "bigint unsigned")]
    [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
    public ulong MessageId { get; set; }

    /// <summary>
    /// Stored as binary(16), the sixteen bytes of the Guid, matching Room.RoomId.
    /// </summary>
    [Column("room_id", TypeName = "binary(16)")]
    public Guid RoomId { get; set; }

    [Column("server_seq")]
    public long ServerSeq { get; set; }

    [Required, MaxLength(64), Column("sender_id")]
    public string SenderId { get; set; } = null!;

    [Column("content", TypeName = "mediumtext")]
    public string Content { get; set; } = null!;

    [Required, MaxLength(16), Column("message_type")]
    public string MessageType { get; set; } = "text";

    [Column("reply_to_message_id", TypeName = "bigint unsigned")]
    public ulong? ReplyToMessageId { get; set; }

    [MaxLength(32), Column("client_temp_id")]
    public string ClientTempId { get; set; }

    [Precision(6), Column("created_at")]
    public DateTime CreatedAt { get; set; }

    [Precision(6), Column("edited_at")]
    public DateTime? EditedAt { get; set; }

    /// <summary>
    /// A nullable time that is also part of a composite index with RoomId and ServerSeq.
    /// </summary>
    [Precision(6), Column("deleted_at")]
    public DateTime? DeletedAt { get; set; }

    [ForeignKey(nameof(RoomId))]
    public Room Room { get; set; } = null!;

    /// <summary>
    /// Paired with Attachment.Message so EF Core treats both navigations as one relationship.
    /// </summary>
    [InverseProperty(nameof(Attachment.Message))]
    public ICollection<Attachment> Attachments { get; set; } = new List<Attachment>();
}
