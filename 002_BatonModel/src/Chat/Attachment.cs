/*
 * Maps one row of the chat_message_attachment table through Entity Framework Core, tying each
 * stored file to one Message by MessageId.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace Baton.Model.Chat;

[Table("chat_message_attachment")]
[Index(nameof(MessageId))]
public class Attachment
{
    [Key]
    [Column("attachment_id", TypeName = "bigint unsigned")]
    [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
    public ulong AttachmentId { get; set; }

    /// <summary>
    /// Foreign key for Message below, backed by the class-level index so fetching all attachments
    /// of one message can use it.
    /// </summary>
    [Column("message_id", TypeName = "bigint unsigned")]
    public ulong MessageId { get; set; }

    [Required, MaxLength(512), Column("storage_path")]
    public string StoragePath { get; set; } = null!;

    [MaxLength(255), Column("original_name")]
    public string? OriginalName { get; set; }

    [MaxLength(100), Column("mime_type")]
    public string? MimeType { get; set; }

    [Column("size_bytes", TypeName = "bigint")]
    public long? SizeBytes { get; set; }

    /// <summary>
    /// Capped at 32 bytes, the length of a SHA-256 digest; null when no hash is stored.
    /// </summary>
    [Column("sha256", TypeName = "varbinary(32)"), MaxLength(32)]
    public byte[]? Sha256 { get; set; }

    [Column("width")]
    public int? Width { get; set; }

    [Column("height")]
    public int? Height { get; set; }

    [Column("duration_ms")]
    public int? DurationMs { get; set; }

    /// <summary>
    /// Precision(6) keeps microseconds in the stored timestamp.
    /// </summary>
    [Precision(6), Column("created_at")]
    public DateTime CreatedAt { get; set; }

    [ForeignKey(nameof(MessageId))]
    public Message Message { get; set; } = null!;
}
