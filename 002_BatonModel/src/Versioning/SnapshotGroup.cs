using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Baton.Model.Versioning
{
    /// <summary>
    /// A set of table versions taken together; deployments and snapshot links point at it.
    /// </summary>
    public class SnapshotGroup
    {
        [Key, DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public int SnapshotGroupId { get; set; }
    }
}
