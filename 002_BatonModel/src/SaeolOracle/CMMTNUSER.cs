/*
 * Maps one user row from an external table to an entity keyed by the USR_ID column, with each
 * property bound to an upper-case column through a Column attribute. Every column is a nullable
 * string except USR_RANK, which is a nullable int. Date-like values and flags therefore stay in
 * their text form and compare as text.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

#nullable enable
namespace Baton.Model.SaeolOracle
{
    /// <summary>
    /// 앱 내 용어정의
    /// 
    /// 외부 조직 데이터: 새올에서 시스템연계임으로 넘어오는 정보
    /// 외부 직원 데이터: 새올에서 시스템연계임으로 넘어오는 정보
    /// 
    /// 로컬 조직 데이터: 사용자가 Baton에서 수정할 수 있는 정보
    /// 로컬 직원 데이터: 사용자가 Baton에서 수정할 수 있는 정보
    /// 
    /// 새올의 조직/직원 데이터는 항상 읽기전용, Baton의 조직/직원 데이터는 RW임
    /// </summary>
    public class CMMTNUSER
    {
        /// <summary>
        /// UsrId is declared string? but marked Key, and EF Core treats key properties as required,
        /// so a row cannot be tracked or saved without it.
        /// </summary>
        [Key]
        [Column("USR_ID")]
        public string? UsrId { get; set; }

        /// <summary>
        /// Required makes LOGON_ID non-nullable in the EF model and fails validation on null, even
        /// though the C# type allows null.
        /// </summary>
        [Required]
        [Column("LOGON_ID")]
        public string? LogonId { get; set; }

        [Column("USR_NM")]
        public string? UsrNm { get; set; }

        /// <summary>
        /// Same rule as LogonId: it is required despite its nullable type.
        /// </summary>
        [Required]
        [Column("USR_SID")]
        public string? UsrSid { get; set; }

        [Column("USR_WORK_STATE_CODE")]
        public string? UsrWorkStateCode { get; set; }

        [Column("USR_WORK_STATE_CODE_NM")]
        public string? UsrWorkStateCodeNm { get; set; }

        [Column("ENGM_SE")]
        public string? EngmSe { get; set; }

        [Column("ORG_NO")]
        public string? OrgNo { get; set; }

        [Column("ORG_CODE_NM")]
        public string? OrgCodeNm { get; set; }

        [Column("REAL_USE_DEP_CODE")]
        public string? RealUseDepCode { get; set; }

        [Column("REAL_USE_DEP_NM")]
        public string? RealUseDepNm { get; set; }

        [Column("REAL_USE_DEP_FULL_NM")]
        public string? RealUseDepFullNm { get; set; }

        [Column("ORGIN_BLG_DEP_CODE")]
        public string? OrginBlgDepCode { get; set; }

        [Column("ORGIN_BLG_DEP_NM")]
        public string? OrginBlgDepNm { get; set; }

        [Column("ORGIN_BLG_DEP_FULL_NM")]
        public string? OrginBlgDepFullNm { get; set; }

        /// <summary>
        /// Properties whose columns end in YN hold their flag as a string such as "N", not as a
        /// bool, so checks must compare text.
        /// </summary>
        [Column("PLURAL_PST_YN")]
        public string? PluralPstYn { get; set; }

        [Column("ORGIN_BLG_DEP_USE_YN")]
        public string? OrginBlgDepUseYn { get; set; }

        [Column("CLSS_NO")]
        public string? ClssNo { get; set; }

        [Column("CLSS_NM")]
        public string? ClssNm { get; set; }

        [Column("POSIT_CODE")]
        public string? PositCode { get; set; }

        [Column("POSIT_NM")]
        public string? PositNm { get; set; }

        [Column("DUTY_CODE")]
        public string? DutyCode { get; set; }

        [Column("DUTY_NM")]
        public string? DutyNm { get; set; }

        [Column("GRADE_NO")]
        public string? GradeNo { get; set; }

        [Column("GRADE_NM")]
        public string? GradeNm { get; set; }

        [Column("EMAIL_ADDR")]
        public string? EmailAddr { get; set; }

        [Column("TELNO")]
        public string? TelNo { get; set; }

        [Column("HOME_TELNO")]
        public string? HomeTelNo { get; set; }

        [Column("HPNO")]
        public string? HpNo { get; set; }

        [Column("FAX_NO")]
        public string? FaxNo { get; set; }

        [Column("USR_IP")]
        public string? UsrIp { get; set; }

        /// <summary>
        /// SpotAdmTgtYn is required and starts as "N", so a newly built object passes the required
        /// check unless the value is cleared.
        /// </summary>
        [Column("SPOT_ADM_TGT_YN")]
        [Required]
        public string? SpotAdmTgtYn { get; set; } = "N";

        [Column("ETCOM_YMD")]
        public string? EtcomYmd { get; set; }

        [Column("RTRMNT_YMD")]
        public string? RtrmntYmd { get; set; }

        [Column("CHA_BSN")]
        public string? ChaBsn { get; set; }

        /// <summary>
        /// ADI_INFO1 through ADI_INFO7 are seven separate string columns with no length limit
        /// declared here.
        /// </summary>
        [Column("ADI_INFO1")]
        public string? AdiInfo1 { get; set; }

        [Column("ADI_INFO2")]
        public string? AdiInfo2 { get; set; }

        [Column("ADI_INFO3")]
        public string? AdiInfo3 { get; set; }

        [Column("ADI_INFO4")]
        public string? AdiInfo4 { get; set; }

        [Column("ADI_INFO5")]
        public string? AdiInfo5 { get; set; }

        [Column("ADI_INFO6")]
        public string? AdiInfo6 { get; set; }

        [Column("ADI_INFO7")]
        public string? AdiInfo7 { get; set; }

        [Column("ACTION_TYPE")]
        public string? ActionType { get; set; }

        [Column("REFL_YN")]
        public string? ReflYn { get; set; }

        /// <summary>
        /// CRE_DT, MOD_DT and REFL_DT are strings, so ordering them is textual and matches time
        /// order only when every value uses the same fixed-width format.
        /// </summary>
        [Column("CRE_DT")]
        public string? CreDt { get; set; }

        [Column("MOD_DT")]
        public string? ModDt { get; set; }

        [Column("REFL_DT")]
        public string? ReflDt { get; set; }

        [Column("WRKMAN_ID")]
        public string? WrkmanId { get; set; }

        /// <summary>
        /// ExtrUseYn starts as "N" on new objects, but unlike SpotAdmTgtYn it is not marked
        /// Required, so null can still be stored.
        /// </summary>
        [Column("EXTR_USE_YN")]
        public string? ExtrUseYn { get; set; } = "N";

        [Column("USE_YN")]
        public string? UseYn { get; set; }

        [Column("TMPL_ID")]
        public string? TmplId { get; set; }

        [Column("BASE_SYS")]
        public string? BaseSys { get; set; }

        [Column("RDUTY_NAME")]
        public string? RdutyName { get; set; }

        /// <summary>
        /// UsrRank is the only numeric column, and null stands for an absent rank rather than zero.
        /// </summary>
        [Column("USR_RANK")]
        public int? UsrRank { get; set; }

        [Column("BLG_TEAM_NM")]
        public string? BlgTeamNm { get; set; }

        [Column("BIRTH_YMD")]
        public string? BirthYmd { get; set; }

        [Column("SEX_CODE")]
        public string? SexCode { get; set; }

        [Column("WORK_LOC")]
        public string? WorkLoc { get; set; }
    }
}
