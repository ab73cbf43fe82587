/*
 * Maps rows of the com_organizationinfo table to an entity keyed by the string orgid column, with
 * every property bound to a lower-case column through a Column attribute. Most columns are
 * strings, including the date-like and flag-like ones; three are nullable ints.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Baton.Model.OnnaraCubird
{
    [Table("com_organizationinfo")]
    public class ComOrganizationInfo
    {
        /// <summary>
        /// OrgId is a string primary key with no initializer, so a new instance holds null until it
        /// is assigned.
        /// </summary>
        [Key]
        [Column("orgid")]
        public string OrgId { get; set; }

        [Column("orgname")]
        public string OrgName { get; set; }

        /// <summary>
        /// ParentOrgId and TopOrgId are plain strings with no ForeignKey or navigation property, so
        /// any link between rows has to be resolved by matching values in queries.
        /// </summary>
        [Column("parentorgid")]
        public string ParentOrgId { get; set; }

        [Column("orgtype")]
        public string OrgType { get; set; }

        /// <summary>
        /// OrgOrder, SubOrgType and OrgDepth are nullable ints, so null means unset rather than
        /// zero.
        /// </summary>
        [Column("orgorder")]
        public int? OrgOrder { get; set; }

        [Column("toporgid")]
        public string TopOrgId { get; set; }

        [Column("displayname")]
        public string DisplayName { get; set; }

        [Column("descriptionid")]
        public string DescriptionId { get; set; }

        /// <summary>
        /// WhenCreated, WhenDeleted, Indt and Updt are strings, so they sort as text, not as time.
        /// </summary>
        [Column("whencreated")]
        public string WhenCreated { get; set; }

        [Column("whendeleted")]
        public string WhenDeleted { get; set; }

        /// <summary>
        /// IsDeleted is text rather than bool, so tests compare its string value.
        /// </summary>
        [Column("isdeleted")]
        public string IsDeleted { get; set; }

        [Column("chiefid")]
        public string ChiefId { get; set; }

        [Column("chiefposition")]
        public string ChiefPosition { get; set; }

        [Column("suborgtype")]
        public int? SubOrgType { get; set; }

        [Column("orgkind")]
        public string OrgKind { get; set; }

        [Column("relaytype")]
        public string RelayType { get; set; }

        [Column("inid")]
        public string InId { get; set; }

        [Column("indt")]
        public string Indt { get; set; }

        [Column("upid")]
        public string UpId { get; set; }

        [Column("updt")]
        public string Updt { get; set; }

        [Column("docdeptid")]
        public string DocDeptId { get; set; }

        [Column("orgdepth")]
        public int? OrgDepth { get; set; }

        [Column("docsysteminfo")]
        public string DocSystemInfo { get; set; }
    }
}
