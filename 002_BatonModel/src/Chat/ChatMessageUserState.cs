/*
 * Records one user's flags on one chat message in chat_message_user_state. The composite key of
 * MessageId and UserId allows only one row per user per message.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace Baton.Model.Chat;

[Table("chat_message_user_state")]
[PrimaryKey(nameof(MessageId), nameof(UserId))]
[Index(nameof(UserId))]
public class ChatMessageUserState
{
    [Column("message_id", TypeName = "bigint unsigned")]
    public ulong MessageId { get; set; }

    [Required]
    [MaxLength(64)]
    [Column("user_id")]
    public string UserId { get; set; }

    [Column("is_hidden")]
    public bool IsHidden { get; set; }

    [Column("starred")]
    public bool Starred { get; set; }

    [Column("saved")]
    public bool Saved { get; set; }

    /// <summary>
    /// Defaults to local time from DateTime.Now, not UTC, unless a caller sets it.
    /// </summary>
    [Precision(6), Column("created_at")]
    public DateTime CreatedAt { get; set; } = DateTime.Now;
}
