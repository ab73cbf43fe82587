using System.ComponentModel.DataAnnotations;

namespace Baton.Model
{
    /// <summary>
    /// A notice with an optional attached file kept inline in the row.
    /// </summary>
    public class PushNotification
    {
        [Key]
        public int Id { get; set; }
        [Required]
        public string Title { get; set; } = "";
        [Required]
        public string Message { get; set; } = "";
        public string? FileName { get; set; } // 파일명
        public string? FileMimeType { get; set; } // 파일 MIME 타입
        /// <summary>
        /// The whole file sits in the row, so loading many notices also loads every attachment.
        /// </summary>
        public byte[]? FileContent { get; set; } // 바이트 배열 파일 내용
        public DateTime CreatedAt { get; set; } = DateTime.Now;
        public DateTime? ScheduledAt { get; set; } // 예약 전송 시간
        public DateTime? SentAt { get; set; } // 실제 전송 시간
        /// <summary>
        /// Targets are joined by semicolons in one string; readers must split on ';'.
        /// </summary>
        public string? TargetUserIds { get; set; } // 전송 대상 사용자 IDs (;)
        public NotificationStatus Status { get; set; } // 전송 상태
    }
}
