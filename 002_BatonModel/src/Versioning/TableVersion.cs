/*
 * Records a version of a named table as a text Major part plus an int Minor part.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Baton.Model.Versioning
{
    public class TableVersion
    {
        [Key, DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public int VersionId { get; set; }

        public string TableName { get; set; } = "";

        public string Major { get; set; } = "";
        public int Minor { get; set; }
        /// <summary>
        /// AppliedAt has no default, so it stays DateTime.MinValue unless set.
        /// </summary>
        public DateTime AppliedAt { get; set; }
        public string Description { get; set; } = "";
    }
}
