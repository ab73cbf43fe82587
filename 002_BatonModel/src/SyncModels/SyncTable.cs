/*
 * Init-only settings for syncing one table: an external database and SQL, a query built from a
 * DbSet<T>, and a string key for each row.
 */
using Microsoft.EntityFrameworkCore;

namespace Baton.Model.SyncModels
{
    public class SyncTable<T> where T : class
    {
        public string TableName { get; init; }
        public string ExternalDb { get; init; }
        public string ExternalSql { get; init; }
        public Func<DbSet<T>, IQueryable<T>> LocalFilter { get; init; }
        public Func<T, string> KeySelector { get; init; }
    }
}
