/*
 * Maps the com_userinfo_detail table, keyed by UserId like ComUserInfo. Each row holds contact
 * data such as email, duty, homepage, office and mobile phones, fax, and office and home
 * addresses, plus file ids and audit columns, all nullable except the key.
 */
using System.ComponentModel.DataAnnotations.Schema;
using System.ComponentModel.DataAnnotations;

namespace Baton.Model.OnnaraCubird;

[Table("com_userinfo_detail")]
public class ComUserInfoDetail
{
    [Key]
    [Column("userid")]
    public string UserId { get; set; } = null!;

    [Column("email")]
    public string? Email { get; set; }

    [Column("duty")]
    public string? Duty { get; set; }

    [Column("homepage")]
    public string? Homepage { get; set; }

    [Column("officephone")]
    public string? OfficePhone { get; set; }

    [Column("officefax")]
    public string? OfficeFax { get; set; }

    [Column("officezip")]
    public string? OfficeZip { get; set; }

    [Column("officeaddr")]
    public string? OfficeAddr { get; set; }

    [Column("officeaddrdetail")]
    public string? OfficeAddrDetail { get; set; }

    [Column("mobilephone")]
    public string? MobilePhone { get; set; }

    [Column("homephone")]
    public string? HomePhone { get; set; }

    [Column("homezip")]
    public string? HomeZip { get; set; }

    [Column("homeaddr")]
    public string? HomeAddr { get; set; }

    [Column("homeaddrdetail")]
    public string? HomeAddrDetail { get; set; }

    /// <summary>
    /// FileId and SignFileId are plain strings; no relationship to another entity is declared here.
    /// </summary>
    [Column("fileid")]
    public string? FileId { get; set; }

    [Column("inid")]
    public string? InId { get; set; }

    /// <summary>
    /// Indt and Updt are strings, not DateTime, like the same columns in ComUserInfo.
    /// </summary>
    [Column("indt")]
    public string? Indt { get; set; }

    [Column("upid")]
    public string? UpId { get; set; }

    [Column("updt")]
    public string? Updt { get; set; }

    [Column("signfileid")]
    public string? SignFileId { get; set; }
}
