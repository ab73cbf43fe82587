/*
 * Maps the com_userinfo table, keyed by UserId. Each row holds login, department, team, position,
 * credential, privacy and audit columns as nullable values. An optional ComUserInfoDetail hangs
 * off the Detail navigation.
 */
using System.ComponentModel.DataAnnotations.Schema;
using System.ComponentModel.DataAnnotations;

namespace Baton.Model.OnnaraCubird;

[Table("com_userinfo")]
public class ComUserInfo
{
    [Key]
    [Column("userid")]
    public string UserId { get; set; } = null!;

    [Column("loginid")]
    public string? LoginId { get; set; }

    [Column("username")]
    public string? UserName { get; set; }

    [Column("deptid")]
    public string? DeptId { get; set; }

    [Column("deptname")]
    public string? DeptName { get; set; }

    [Column("residentno")]
    public string? ResidentNo { get; set; }

    [Column("position")]
    public string? Position { get; set; }

    [Column("grade")]
    public string? Grade { get; set; }

    [Column("password")]
    public string? Password { get; set; }

    /// <summary>
    /// long? rather than int, so order values beyond the int range fit; null when unset.
    /// </summary>
    [Column("userorder")]
    public long? UserOrder { get; set; }

    [Column("imgubun")]
    public string? ImgUbun { get; set; }

    /// <summary>
    /// Flag columns such as IsDeleted, IsConcurrent, PrivacyYn and IsCloudUser are strings, not
    /// bools, so callers must compare string values.
    /// </summary>
    [Column("isdeleted")]
    public string? IsDeleted { get; set; }

    [Column("isconcurrent")]
    public string? IsConcurrent { get; set; }

    [Column("positiondetail")]
    public string? PositionDetail { get; set; }

    [Column("approvalpassword")]
    public string? ApprovalPassword { get; set; }

    [Column("inid")]
    public string? InId { get; set; }

    /// <summary>
    /// Date columns such as Indt, Updt and PasswordUpdt are strings, not DateTime, so EF Core does
    /// no date conversion and any parsing is left to callers.
    /// </summary>
    [Column("indt")]
    public string? Indt { get; set; }

    [Column("upid")]
    public string? UpId { get; set; }

    [Column("updt")]
    public string? Updt { get; set; }

    [Column("passwordupdt")]
    public string? PasswordUpdt { get; set; }

    [Column("apprpasswordupdt")]
    public string? ApprPasswordUpdt { get; set; }

    [Column("passwordupid")]
    public string? PasswordUpid { get; set; }

    [Column("privacyyn")]
    public string? PrivacyYn { get; set; }

    [Column("privacydt")]
    public string? PrivacyDt { get; set; }

    [Column("olduserid")]
    public string? OldUserId { get; set; }

    /// <summary>
    /// A plain string with no relationship declared here; nothing in this class ties it to
    /// ComOrgTeam.
    /// </summary>
    [Column("teamid")]
    public string? TeamId { get; set; }

    [Column("mobilepw")]
    public string? MobilePw { get; set; }

    [Column("unity_id")]
    public string? UnityId { get; set; }

    [Column("account_id")]
    public string? AccountId { get; set; }

    [Column("otp_sn")]
    public string? OtpSn { get; set; }

    [Column("pki_dn")]
    public string? PkiDn { get; set; }

    [Column("encryption_type")]
    public string? EncryptionType { get; set; }

    [Column("isclouduser")]
    public string? IsCloudUser { get; set; }

    [Column("origin_system")]
    public string? OriginSystem { get; set; }

    [Column("photo_path")]
    public string? PhotoPath { get; set; }

    /// <summary>
    /// virtual lets EF Core lazy-loading proxies override it when proxies are enabled. This class
    /// declares no foreign key attribute for the link to ComUserInfoDetail, whose key is also a
    /// UserId.
    /// </summary>
    public virtual ComUserInfoDetail? Detail { get; set; }
}
