/*
 * Records a deployment code and apply time that tie together two snapshot groups, each referenced
 * by an int foreign key with a virtual navigation.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Baton.Model.Versioning
{
    public class DeploymentVersion
    {
        [Key, DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public int DeploymentVersionId {  get; set; }

        public int SaeolGroupId { get; set; }
        [ForeignKey(nameof(SaeolGroupId))]
        public virtual SnapshotGroup SaeolGroup { get; set; }

        public int OnnaraGroupId { get; set; }
        [ForeignKey(nameof(OnnaraGroupId))]
        public virtual SnapshotGroup OnnaraGroup { get; set; }

        public string Code { get; set; } = "";
        /// <summary>
        /// AppliedDate takes local DateTime.Now when the object is constructed, not when it is
        /// saved.
        /// </summary>
        public DateTime AppliedDate { get; set; } = DateTime.Now;
    }
}
