/*
 * Declares storage for tag combination lists addressed by integer id: read all, read one, save and
 * delete. Reading one may yield null, which the server sync service turns into an empty list with
 * id 1.
 */
using System.Threading;
using System.Threading.Tasks;

namespace ManicTime.Client.TagCombinations
{
	public interface ITagCombinationListDatabase
	{
		Task<TagCombinationList[]> GetAllTagCombinationListsAsync(
			CancellationToken cancellationToken);

		Task<TagCombinationList?> GetTagCombinationListAsync(
			int tagCombinationListId,
			CancellationToken cancellationToken);

		Task<TagCombinationList> SaveTagCombinationListAsync(
			TagCombinationList tagCombinationList,
			CancellationToken cancellationToken);

		Task DeleteTagCombinationListAsync(
			int tagCombinationListId,
			CancellationToken cancellationToken);
	}
}
