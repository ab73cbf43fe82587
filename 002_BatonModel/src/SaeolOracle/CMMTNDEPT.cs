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
    public class CMMTNDEPT
    {
        /// <summary>
        /// Department code is the key; every other column is optional text.
        /// </summary>
        [Key, Required]
        [Column("DEP_CODE")]
        public string? DepCode { get; set; }

        [Column("DATA_CRE_SYS_SE")]
        public string? DataCreSysSe { get; set; }

        [Column("DEP_CODE_NM")]
        public string? DepCodeNm { get; set; }

        [Column("DEP_FULL_NM")]
        public string? DepFullNm { get; set; }

        [Column("UPR_DEPT_CODE")]
        public string? UprDeptCode { get; set; }

        [Column("SPRM_DEPT_CODE")]
        public string? SprmDeptCode { get; set; }

        [Column("ORG_NO")]
        public string? OrgNo { get; set; }

        [Column("ORG_CODE_NM")]
        public string? OrgCodeNm { get; set; }

        [Column("DEPT_SE")]
        public string? DeptSe { get; set; }

        [Column("DEPT_SEQ")]
        public string? DeptSeq { get; set; }

        [Column("DEPT_RANK")]
        public string? DeptRank { get; set; }

        [Column("REP_TEL_NO")]
        public string? RepTelNo { get; set; }

        [Column("REP_FAX_NO")]
        public string? RepFaxNo { get; set; }

        /// <summary>
        /// Dates are kept as text exactly as the external system sends them, not as DateTime.
        /// </summary>
        [Column("ST_YMD")]
        public string? StYmd { get; set; }

        [Column("END_YMD")]
        public string? EndYmd { get; set; }

        [Column("BF_DEPT_CODE")]
        public string? BfDeptCode { get; set; }

        /// <summary>
        /// Change markers are copied as given; comparisons treat them as plain text.
        /// </summary>
        [Column("ACTION_TYPE")]
        public string? ActionType { get; set; }

        [Column("REFL_YN")]
        public string? ReflYn { get; set; }

        [Column("CRE_DT")]
        public string? CreDt { get; set; }

        [Column("MOD_DT")]
        public string? ModDt { get; set; }

        [Column("REFL_DT")]
        public string? ReflDt { get; set; }

        /// <summary>
        /// A flag kept as text, not bool, so values must be compared as strings.
        /// </summary>
        [Column("USE_YN")]
        public string? UseYn { get; set; }
    }
}
