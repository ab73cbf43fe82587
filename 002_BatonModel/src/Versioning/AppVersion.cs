/*
 * Stores app releases in the AppVersion table, one per row, with a database-generated id,
 * platform, version text, build number, download URL, size, and optional hash and notes.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Baton.Model.Versioning
{
    [Table("AppVersion")]
    public class AppVersion
    {
        [Key, DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public int Id { get; set; }

        [Required, MaxLength(32)]
        public string Platform { get; set; } = ""; // "windows" | "android" | "ios"

        /// <summary>
        /// A suffixed value such as 1.2.3.4401-rc.1 fails System.Version parsing, so ParsedVersion
        /// returns null, while 1.2.3.4401 parses into four numeric parts.
        /// </summary>
        [Required, MaxLength(32)]
        public string Version { get; set; } = "";  // 항상 문자열 저장: "1.2.3.4401-rc.1" 등
        public int Build { get; set; }

        [Required, MaxLength(512)]
        public string DownloadUrl { get; set; } = "";

        public bool Mandatory { get; set; } = false;

        [MaxLength(4000)]
        public string? ReleaseNotes { get; set; }

        [MaxLength(128)]
        public string? Sha256 { get; set; }

        public long FileSize { get; set; }

        public DateTime CreatedDate { get; set; } = DateTime.Now;

        /// <summary>
        /// Active defaults to true, so new rows are active unless set otherwise.
        /// </summary>
        public bool Active { get; set; } = true;

        // 조회용: System.Version으로 파싱되는지 (문자열 컬럼엔 매핑 X)
        [NotMapped]
        public System.Version? ParsedVersion
            => System.Version.TryParse(Version, out var v) ? v : null;
    }

}
