/*
 * Declares reading and deleting a named counter through a queryable the caller supplies. The
 * current value comes back as a nullable int and the delete result as a bool.
 */
using System.Threading;
using System.Threading.Tasks;
using Shared.Storage.Databases;

namespace Shared.Storage.Sequences
{
    /// <summary>
    /// Named counters kept in the database.
    /// </summary>
    public interface ISqlSequence
    {
        Task<int?> GetCurrentValueAsync(IDatabaseQueryable queryable, string name, CancellationToken cancellationToken);
        Task<bool> DeleteAsync(IDatabaseQueryable queryable, string name, CancellationToken cancellationToken);
    }
}
