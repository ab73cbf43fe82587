/*
 * Bundles two lists, a selected database id, and a query string with its result held both as text
 * and as a DataTable.
 */
using System.Data;

namespace Baton.Model.SettingModels
{
    public class SettingViewModel
    {
        public List<SourceDB> SourceDBList { get; set; }
        public List<Setting> SettingsList { get; set; }
        public int SelectedDbId { get; set; }
        public string Query { get; set; }
        public string Result { get; set; }
        public DataTable QueryResultTable { get; set; }
    }
}
