/*
 * Maps the chat_user_device table, one row per device id. Each row ties a device to a user id and
 * carries platform, push token, activation flag, last-seen time and a json capabilities column.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace Baton.Model.Chat;

[Table("chat_user_device")]
public class ChatUserDevice
{
    [Key]
    [MaxLength(64)]
    [Column("device_id")]
    public string DeviceId { get; set; }

    [Required]
    [MaxLength(64)]
    [Column("user_id")]
    public string UserId { get; set; }

    [Required, MaxLength(16)]
    [Column("platform")]
    public string Platform { get; set; } = "android";

    [MaxLength(256)]
    [Column("push_token")]
    public string? PushToken { get; set; }

    /// <summary>
    /// New devices start activated.
    /// </summary>
    [Column("activated")]
    public bool Activated { get; set; } = true;

    [Precision(6), Column("last_seen_at")]
    public DateTime? LastSeenAt { get; set; }

    [Column("capabilities", TypeName = "json")]
    public string? CapabilitiesJson { get; set; }

    /// <summary>
    /// Defaults to local DateTime.Now at construction.
    /// </summary>
    [Precision(6), Column("created_at")]
    public DateTime CreatedAt { get; set; } = DateTime.Now;
}
