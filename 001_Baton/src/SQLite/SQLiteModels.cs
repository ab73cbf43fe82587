/*
 * Defines the sqlite-net row types for the local chat cache (rooms, members, messages,
 * attachments, sync cursors, outbox, profiles, key-value pairs and per-day sequence indexes), plus
 * the ReceiveMessageDto that realtime delivery hands in. The view model reads MessageLocal pages
 * by ServerSeq and asks the server for messages after RoomCursorLocal.LastSyncServerSeq. It turns
 * each incoming DTO into a MessageLocal and files it into a date group.
 */
using SQLite;

namespace Baton.SQLite
{
    /// <summary>
    /// RoomId is a plain primary key with no AutoIncrement, so the caller assigns it; two rows left
    /// at Guid.Empty would collide on insert.
    /// </summary>
    [Table("RoomLocal")]
    public class RoomLocal
    {
        [PrimaryKey]
        public Guid RoomId { get; set; } = Guid.Empty;   // UUID PK (서버/클라 동일)
        public byte RoomType { get; set; } = 0;          // 0=group,1=dm
        
        [Indexed]
        public string Name { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
        public string CreatedBy { get; set; } = string.Empty;  // 방 만든 사람

        // UI 프리로드용
        [Indexed] public long LastServerSeq { get; set; } = 0;
        public string? LastMessagePreview { get; set; } = null;
        [Indexed] public DateTime? LastMessageTs { get; set; } = null;

        // DM 식별자(선택)
        public string? DmKeyHex { get; set; } = null;

        // === UI 전용 필드 (DB에 저장하지 않음) ===
        [Ignore] public int UnreadCount { get; set; } = 0;   // 계산해서 채우는 값
    }

    [Table("RoomMemberLocal")]
    public class RoomMemberLocal
    {
        /// <summary>
        /// Key is a surrogate. RoomUserUnique is computed and marked [Ignore], so no stored column
        /// or index here stops a second row for the same room and user.
        /// </summary>
        [PrimaryKey, AutoIncrement]
        public int Key { get; set; } = 0;

        [Indexed]
        public Guid RoomId { get; set; } = Guid.Empty;

        [Indexed]
        public string UserId { get; set; } = string.Empty;

        // 역할: 0=member, 1=admin
        public short Role { get; set; } = 0;
        public bool IsActive { get; set; } = true;
        public DateTime JoinedAt { get; set; }
        public DateTime? LeftAt { get; set; } = null;

        // 읽음 커서(서버 기준) 및 기타
        public long LastReadServerSeq { get; set; } = 0;
        public DateTime? MuteUntil { get; set; } = null;

        public int? PinnedOrder { get; set; } = null;
        public DateTime? LastSeenAt { get; set; } = null;

        // 유니크 체크용 편의 키 (PK 대신 유니크 인덱스로 처리)
        [Ignore] public string RoomUserUnique => $"{RoomId:N}:{UserId}";
    }

    [Table("MessageLocal")]
    public class MessageLocal
    {
        [PrimaryKey, AutoIncrement] public long LocalPk { get; set; }

        /// <summary>
        /// Both MessageIdStr and ClientTempId carry unique indexes, and SQLite lets a unique index
        /// hold many NULLs. So a pending message with no server id yet, or a server message with no
        /// temp id, never conflicts on that column.
        /// </summary>
        [Indexed(Unique = true)] public string? MessageIdStr { get; set; } = null;
        [Indexed] public Guid RoomId { get; set; } = Guid.Empty;
        /// <summary>
        /// ServerSeq drives ordering and dedup: the view model skips a message whose ServerSeq its
        /// date group already holds, and pages older history with a beforeServerSeq bound.
        /// </summary>
        [Indexed] public long ServerSeq { get; set; } = 0;

        [Indexed] public string SenderId { get; set; } = string.Empty;
        public string SenderName { get; set; } = string.Empty;

        public string MessageType { get; set; } = "text";
        public string? Content { get; set; } = null;
        public string? ReplyToMessageIdStr { get; set; } = null;

        // 낙관적 UI / 콜백용
        [Indexed(Unique = true)]
        public string? ClientTempId { get; set; } = null;
        [Indexed] public DateTime CreatedAt { get; set; }

        public DateTime? EditedAt { get; set; } = null;
        public DateTime? DeletedAt { get; set; } = null;

        [Indexed] public LocalMessageState LocalState { get; set; }

        // === UI 전용 필드 (DB에 저장하지 않음) ===
        [Ignore] public bool IsMine { get; set; }          // 파트너 메시지에서 내 것 구분
        [Ignore] public bool ShowDateHeader { get; set; }  // 날짜 헤더 출력 여부
        [Ignore] public string? DateHeaderText { get; set; } // 예: "2025. 9. 21 (토)"

    }


    [Table("AttachmentLocal")]
    public class AttachmentLocal
    {
        [PrimaryKey, AutoIncrement] public long LocalPk { get; set; }

        /// <summary>
        /// Attachments point at their message through the string MessageIdStr, not LocalPk. The
        /// index is not unique, so one message can own several attachment rows.
        /// </summary>
        [Indexed] public string? MessageIdStr { get; set; } = null;
        
        public string StoragePath { get; set; } = string.Empty;

        public string? OriginalName { get; set; } = null;
        public string? MimeType { get; set; } = null;
        public long? SizeBytes { get; set; } = null;
        public string? Sha256Base64 { get; set; } = null;

        public int? Width { get; set; } = null;
        public int? Height { get; set; } = null;
        public int? DurationMs { get; set; } = null;
    }


    [Table("RoomCursorLocal")]
    public class RoomCursorLocal
    {
        /// <summary>
        /// One cursor row per room. A delta request fetches only messages whose sequence is greater
        /// than LastSyncServerSeq, so raising it too far hides messages from the next fetch.
        /// </summary>
        [PrimaryKey] public Guid RoomId { get; set; } = Guid.Empty;
        public long LastSyncServerSeq { get; set; } = 0; // 로컬에 빠짐없이 저장된 마지막 시퀀스
        public long LastReadServerSeq { get; set; } = 0; // 읽음 경계(서버/로컬 일치 유지)
    }


    [Table("OutboxLocal")]
    public class OutboxLocal
    {
        /// <summary>
        /// TempClientId is the key, so queuing the same temporary id twice collides. Attempt and
        /// LastAttemptTs record retry progress per entry.
        /// </summary>
        [PrimaryKey] public string TempClientId { get; set; } = string.Empty;
        [Indexed] public Guid RoomId { get; set; } = Guid.Empty;
        public string MessageType { get; set; } = "text";
        public string Content { get; set; } = string.Empty;
        [Indexed] public DateTime CreatedTs { get; set; }

        public int Attempt { get; set; } = 0;
        public DateTime? LastAttemptTs { get; set; } = null;
    }

    [Table("UserProfileLocal")]
    public class UserProfileLocal
    {
        [PrimaryKey]
        public string LogonId { get; set; } = string.Empty;  // UserId와 매칭

        [Indexed] public string? UsrId { get; set; }          // 옵션

        public string? DisplayName { get; set; }               // 사용자 이름
        public string? ThumbUrl { get; set; }                  // 프로필 이미지 URL
        public string? ThumbVersion { get; set; }              // 이미지 캐시 버전
        public DateTime? UpdatedAt { get; set; }               // UTC
    }

    // KvLocal 전용 DTO
    public sealed class KvLocal
    {
        /// <summary>
        /// KvLocal has no Table attribute, so sqlite-net uses the class name as the table name. The
        /// Column attributes store the properties as k, v and updated_at. UpdatedAt defaults to
        /// local time, not UTC.
        /// </summary>
        [PrimaryKey, Column("k")]
        public string Key { get; set; } = null!;

        [Column("v")]
        public string Value { get; set; } = null!;

        [Column("updated_at")]
        public DateTime UpdatedAt { get; set; } = DateTime.Now;
    }
    // 델타/실시간 수신 DTO
    public sealed class ReceiveMessageDto
    {
        /// <summary>
        /// No table attributes: this is a transfer shape only. When CreatedAt is null, the realtime
        /// handler stamps DateTime.Now and picks the date group from that.
        /// </summary>
        public Guid RoomId { get; set; }
        public string? MessageId { get; set; }
        public string SenderId { get; set; } = string.Empty;
        public string MessageType { get; set; } = "text";
        public string? Content { get; set; }
        public long ServerSeq { get; set; }
        public string? ClientTempId { get; set; }
        public DateTime? CreatedAt { get; set; }
    }


    // 일자별 첫 seq
    [Table("ChatDayIndex")]
    public sealed class ChatDayIndexLocal
    {
        /// <summary>
        /// The table is named ChatDayIndex, unlike the class. RoomId and DateKeyLocal are indexed
        /// separately, with no composite unique index, so nothing here prevents two rows for the
        /// same room and day.
        /// </summary>
        [PrimaryKey, AutoIncrement]
        public long Key { get; set; }

        [Indexed] public Guid RoomId { get; set; }
        [Indexed] public int DateKeyLocal { get; set; }  // yyyymmdd
        public long FirstServerSeq { get; set; }         // 그날의 '가장 오래된' 메시지
    }

    internal static class RoomLocalExt
    {
        public static int PinnedOrderOrTs(this RoomLocal r)
        {
            return 0;
        }
    }

} // namespace Baton.SQLite
