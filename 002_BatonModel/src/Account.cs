using System.ComponentModel.DataAnnotations;

namespace Baton.Model
{
    /// <summary>
    /// Login record keyed by LogonId; CreatedAt and UpdateAt are never set here, so whoever saves
    /// the row must fill them.
    /// </summary>
    public class Account
    {
        [Key]
        public required string LogonId { get; set; }            // 로그인 계정 (PK)

        [MaxLength(20)]
        public string? UsrId { get; set; }                      // 사용자 ID

        public int Index { get; set; }                     // 인덱스 (예비)

        [MaxLength(64)]
        public string? Name { get; set; }                       // 사용자 이름

        /// <summary>
        /// Required, so an account can't be built without a hash; the plain password is never
        /// stored here.
        /// </summary>
        public required string HashedPassword { get; set; }     // 비밀번호 해시

        public bool FirstChangePassword { get; set; } = false; // 처음 비밀번호 변경 여부

        public string? DeviceInfo { get; set; }                 // 등록된 디바이스 정보 (JSON 형태)

        public DateTime CreatedAt { get; set; }           // 생성일짜

        public DateTime UpdateAt { get; set; }            // 수정일짜

        /// <summary>
        /// Defaults to one device per account; device rows live in AccountDevice under the same
        /// LogonId.
        /// </summary>
        public int MaxDevices { get; set; } = 1;                // 최대 등록 가능한 디바이스 수

        /// <summary>
        /// The default marks rows loaded in bulk rather than made by hand, despite the comment
        /// calling it an admin flag.
        /// </summary>
        public string AdminCreated { get; set; } = "새올 로드"; // 관리자 여부

        public bool Activate { get; set; } = true;              // 계정 활성화 여부

        public string Description { get; set; } = "";           // 계정 설명

        [MaxLength(64)]
        public string? ThumbnailFile { get; set; }                 // 사용자 프로필 이미지 파일명

        /// <summary>
        /// Nullable but starts at 0, so new accounts ask for version 0 until something bumps it.
        /// </summary>
        public int? ThumbVersion { get; set; } = 0;                // 이미지 버전
                                                                   // 클라이언트에서 0번 버전으로 요청
                                                                   // 서버는 무조건 0번을 반환
                                                                   // 클라이언트는 Thumb/"logonID_0.jpg"으로 저장

        [MaxLength(32)]
        public string? Version { get; set; } = "";

        public string? SubscriptionID { get; set; }                // 구독 ID ( System Updater에서 사용 )

        public int? Build { get; set; }                            // 빌드 번호
    }
}
