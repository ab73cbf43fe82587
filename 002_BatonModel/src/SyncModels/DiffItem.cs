/*
 * Pairs a local and an external value with a DiffType and the names of differing columns.
 */
namespace Baton.Model.SyncModels
{
    public class DiffItem<T>
    {
        public T? Local { get; set; }
        public T? External { get; set; }
        public DiffType DiffType { get; set; }
        public List<string> DiffColumns { get; set; } = new List<string>();
    }
}
