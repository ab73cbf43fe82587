/*
 * Holds local and external rows of type T plus two diff lists, and every list starts empty rather
 * than null.
 */
using System.Collections.Generic;

namespace Baton.Model.SyncModels
{
    public class ComparisonResult<T>
    {
        public List<T> LocalData { get; set; } = new();
        public List<T> ExternalData { get; set; } = new();
        public List<DiffItem<T>> Differences { get; set; } = new();
        public List<DiffItem<T>> TrivialDifferences { get; set; } = new();
    }
}
