using Microsoft.EntityFrameworkCore;
using System.ComponentModel.DataAnnotations;

namespace Baton.Model
{
    /// <summary>
    /// The LogonId indexes serve lookups of one user's devices, and the composite ones serve checks
    /// by model and platform.
    /// </summary>
    [Index(nameof(LogonId))]
    [Index(nameof(PushToken))]
    [Index(nameof(LogonId), nameof(Model))]
    [Index(nameof(LogonId), nameof(Model), nameof(Platform))]
    public class AccountDevice
    {
        /// <summary>
        /// Primary key, yet declared nullable; EF will still refuse to save a row without it.
        /// </summary>
        [Key]
        [MaxLength(64)]
        public string? DeviceId { get; set; }               // = AppSession.MacAddress

        [Required, MaxLength(64)]
        public string? LogonId { get; set; }                // 로그인 ID

        public bool Activated { get; set; } = true;         // 활성화 여부

        public bool IsMobile { get; set; }                  // 모바일 여부

        [MaxLength(128)]
        public string? Manufacturer { get; set; } = "";     // 제조사

        [MaxLength(128)]
        public string? Model { get; set; } = "";            // 모델명

        public string? DeviceName { get; set; } = "";       // 기기 이름

        public string? OsVersion { get; set; } = "";        // OS 버전

        [MaxLength(32)]
        public string? AppVersion { get; set; } = "";       // 앱 버전

        [MaxLength(256)]
        public string? PushToken { get; set; }              // 푸시 토큰
    
        /// <summary>
        /// Free text, so every writer must use the same spelling (for example "ios") for the
        /// platform indexes to group rows.
        /// </summary>
        [Required, MaxLength(16)]
        public string? Platform { get; set; }               // ios | android | windows | ...

        public int? AppBuild { get; set; }                  // 앱 빌드 번호

        /// <summary>
        /// Set from local time when the object is built, not when saved, and kept to six fractional
        /// digits in the column.
        /// </summary>
        [Precision(6)]
        public DateTime CreatedAt { get; set; } = DateTime.Now; // 최초 등록 시간

        [Precision(6)]
        public DateTime? LastSeenAt { get; set; }           // 마지막으로 본 시간
    }
}
