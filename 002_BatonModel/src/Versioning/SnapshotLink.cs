/*
 * Links one snapshot group to one table version in each row, so a group can gather many table
 * versions and a version can appear in several groups.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Baton.Model.Versioning
{
    public class SnapshotLink
    {
        [Key, DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public int SnapshotLinkId { get; set; }

        public int SnapshotGroupId { get; set; }
        [ForeignKey(nameof(SnapshotGroupId))]
        public virtual SnapshotGroup SnapshotGroup { get; set; }

        public int TableVersionId { get; set; }
        [ForeignKey(nameof(TableVersionId))]
        public virtual TableVersion TableVersion { get; set; }
    }
}
