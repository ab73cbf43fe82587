/*
 * Plain data classes for the chat relay: room list and compact room rows, the send request and the
 * relay's reply to it, delta messages, and strongly typed internal message records. None of them
 * holds logic. Their only behaviour is default values: message type starts as "text", sender and
 * storage path start as empty strings, and a delta result's message list starts empty.
 */
namespace Baton.Chat.DTO;

public sealed class RelayRoomListItem
{
    public Guid RoomId { get; set; }
    public byte RoomType { get; set; }
    public string? Name { get; set; }

    public long LastServerSeq { get; set; }
    public DateTime? LastMessageTs { get; set; }

    public string? LastMessagePreview { get; set; }

    public int MemberCount { get; set; }
    public int UnreadCount { get; set; }
}

public sealed class InternalDeltaResult
{
    /// <summary>
    /// Starts as an empty list, so a result with no messages can be iterated without a null check;
    /// MaxServerSeq stays 0 unless it is set.
    /// </summary>
    public List<InternalMessage> Messages { get; set; } = new();
    public long MaxServerSeq { get; set; }
}

// Server-side wire message (internal version with strong types)
public sealed class InternalMessage
{
    public Guid RoomId { get; set; }
    public string SenderId { get; set; } = string.Empty;
    /// <summary>
    /// A nullable unsigned number here, while DeltaMessageDto.MessageId holds the id as a string,
    /// so moving between the two needs a conversion.
    /// </summary>
    public ulong? MessageId { get; set; }
    public long ServerSeq { get; set; }
    public string MessageType { get; set; } = "text";
    public string? Content { get; set; }
    public string? ClientTempId { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? EditedAt { get; set; }
    public DateTime? DeletedAt { get; set; }
    /// <summary>
    /// Null and an empty list are different values, and readers must handle null.
    /// </summary>
    public List<InternalAttachment>?Attachments { get; set; }
}

public sealed class InternalAttachment
{
    public string? OriginalName { get; set; }
    public string? MimeType { get; set; }
    public long? SizeBytes { get; set; }
    public string StoragePath { get; set; } = string.Empty;
    public string? Sha256 { get; set; }
    public int? Width { get; set; }
    public int? Height { get; set; }
    public int? DurationMs { get; set; }
}

// Request DTO for sending a message (client -> relay)
public sealed class RelaySendRequest
{
    public Guid RoomId { get; set; }
    public string SenderId { get; set; } = string.Empty;
    public string MessageType { get; set; } = "text";
    public string? Content { get; set; }
    /// <summary>
    /// RelaySendAck also carries a clientTempId, which lets a reply be matched to the request that
    /// sent it.
    /// </summary>
    public string? ClientTempId { get; set; }
    public List<RelayAttachment>? Attachments { get; set; }
}

public sealed class RelayAttachment
{
    public string? OriginalName { get; set; }
    public string? MimeType { get; set; }
    public long? SizeBytes { get; set; }
    public string? Sha256Base64 { get; set; } // Base64 of SHA256 bytes if provided
    public int? Width { get; set; }
    public int? Height { get; set; }
    public int? DurationMs { get; set; }
    public string StoragePath { get; set; } = string.Empty;
}

// Response from the relay for a send request
public sealed class RelaySendResponse
{
    /// <summary>
    /// These names and RelaySendAck's are lowercase, unlike the rest of the file; renaming them
    /// changes the names that any name-based serializer reads and writes.
    /// </summary>
    public bool success { get; set; }
    public RelaySendAck? ack { get; set; }
}

public sealed class RelaySendAck
{
    /// <summary>
    /// Every ack field is nullable, so a successful response can still lack any of them.
    /// </summary>
    public ulong? messageId { get; set; }
    public long? serverSeq { get; set; }
    public DateTime? createdAt { get; set; }
    public string? clientTempId { get; set; }
}

public sealed class DeltaMessageDto
{
    public Guid RoomId { get; set; }
    public string? MessageId { get; set; }
    public long ServerSeq { get; set; }
    public string SenderId { get; set; } = string.Empty;
    public string MessageType { get; set; } = "text";
    public string? Content { get; set; }
    public string? ClientTempId { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? EditedAt { get; set; }
    public DateTime? DeletedAt { get; set; }
    public List<DeltaAttachmentDto>? Attachments { get; set; }
}

public sealed class DeltaAttachmentDto
{
    public string? OriginalName { get; set; }
    public string? MimeType { get; set; }
    public long? SizeBytes { get; set; }
    public string StoragePath { get; set; } = string.Empty;
    public string? Sha256Base64 { get; set; }
    public int? Width { get; set; }
    public int? Height { get; set; }
    public int? DurationMs { get; set; }
    public string? MessageId { get; set; }
}

public sealed class RelayRoomCompactItem
{
    public Guid RoomId { get; set; }
    public long LastServerSeq { get; set; }
    public DateTime? LastMessageTs { get; set; }
    public string? MetaEtag { get; set; }
    public string? MembersEtag { get; set; }
    public DateTime UpdatedAt { get; set; }
}
