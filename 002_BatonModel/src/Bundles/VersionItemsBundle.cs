/*
 * Groups two optional lists of table versions, one for departments, one for users.
 */
using Baton.Model.Versioning;

namespace Baton.Model.Bundles;

public class VersionItemsBundle
{
    public List<TableVersion>? DeptVersions { get; set; }
    public List<TableVersion>? UserVersions { get; set; }
}
