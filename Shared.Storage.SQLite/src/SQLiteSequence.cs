/*
 * Reads and deletes rows of the Sequence table by name, through whatever queryable is passed in,
 * so these calls can join an existing connection or transaction.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared;
using Shared.Storage.Databases;
using Shared.Storage.Sequences;

namespace Shared.Storage.SQLite
{
	public partial class SQLiteSequence : ISqlSequence
	{
		public async Task<int?> GetCurrentValueAsync(IDatabaseQueryable queryable, string name, CancellationToken cancellationToken)
		{
			var value = await queryable.ExecuteScalarAsync(
				"select Value From Sequence where Name = @Name",
				new[]
				{
					DbQueryParameter.Create("Name", name)
				},
				cancellationToken).ConfigureAwait(false);

			// The scalar read from the Value column is converted with AsNullableInt32.
			return value.AsNullableInt32();
		}

		public async Task<bool> DeleteAsync(IDatabaseQueryable queryable, string name, CancellationToken cancellationToken)
		{
			var changes = await queryable.ExecuteNonQueryAsync(
				"delete from Sequence where Name = @Name",
				new[]
				{
					DbQueryParameter.Create("Name", name)
				},
				cancellationToken).ConfigureAwait(false);

			// True only when exactly one row was removed, so a name with no row gives false.
			return changes == 1;
		}
	}
}
