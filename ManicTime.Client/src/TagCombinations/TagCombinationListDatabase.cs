/*
 * Stores tag combination lists as documents in a DocumentDatabase and tells an observer about
 * every successful save or delete with before and after snapshots. The constructor registers the
 * DTO mapping with the database, so every later call relies on it. Saves use the list's Timestamp
 * to pick create or update. Deletes match both id and timestamp, so a list changed since it was
 * read is left in place.
 */
using System;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ManicTime.Storage;
using Shared.Storage.DocumentDb;

namespace ManicTime.Client.TagCombinations
{
    public class TagCombinationListDatabase : ITagCombinationListDatabase
    {
        private readonly DocumentDatabase _documentDatabase;
        private readonly IObserver<TagCombinationListSaved> _tagCombinationListSavedObserver;

        public TagCombinationListDatabase(
            DocumentDatabase documentDatabase,
            IObserver<TagCombinationListSaved> tagCombinationListSavedObserver)
        {
            _documentDatabase = documentDatabase;
            _tagCombinationListSavedObserver = tagCombinationListSavedObserver;

            // Timestamp is kept out of the serialized body and held in document metadata instead.
            // A new timestamp comes from parsing the previous one and taking its Next value. After
            // reads and writes the metadata id and timestamp are copied back onto the DTO.
            _documentDatabase.Configure<TagCombinationListDto>(
                DocumentConfiguration.Create<TagCombinationListDto>()
                    .SetDocumentType("TagSourceTagCombinationList")
                    .SetId(c => c.TagCombinationListId, false)
                    .DisableSequence()
                    .SetComputedTimestamp(
                        c => c.Timestamp,
                        t => RandomSequence.Parse(t).Next().Format())
                    .DoNotSerialize(c => c.Timestamp)
                    .SetUpdateDocumentMetadata((c, dm) =>
                    {
                        // The metadata id is a string; a non-numeric id makes Convert.ToInt32
                        // throw FormatException.
                        c.TagCombinationListId = Convert.ToInt32(dm.Id);
                        c.Timestamp = dm.Timestamp;
                        return c;
                    }));
        }

        public async Task<TagCombinationList[]> GetAllTagCombinationListsAsync(
            CancellationToken cancellationToken)
        {
            var tagCombinationListDtos = await _documentDatabase.GetAsync<TagCombinationListDto>(
                DocumentQuery.All,
                cancellationToken)
                .ConfigureAwait(false);

            return tagCombinationListDtos
                .Select(dto => dto.CreateTagCombinationList())
                .ToArray();
        }

        public async Task<TagCombinationList> GetTagCombinationListAsync(
            int tagCombinationListId,
            CancellationToken cancellationToken)
        {
            var tagCombinationListDtos = await _documentDatabase.GetAsync<TagCombinationListDto>(
                DocumentQuery.All.WithIds(tagCombinationListId.ToString()),
                cancellationToken)
                .ConfigureAwait(false);

            // Null when no document has this id; more than one match throws
            // InvalidOperationException.
            var tagCombinationListDto = tagCombinationListDtos.SingleOrDefault();

            // A missing list returns null rather than throwing.
            return tagCombinationListDto?.CreateTagCombinationList();
        }

        public async Task<TagCombinationList> SaveTagCombinationListAsync(
            TagCombinationList tagCombinationList,
            CancellationToken cancellationToken)
        {
            TagCombinationList tagCombinationListBeforeSave = null;
            var tagCombinationListDto = TagCombinationListDto.CreateDto(tagCombinationList);
            TagCombinationListDto savedTagCombinationListDto;

            // A null timestamp takes the create path and leaves the before snapshot null, which
            // observers read as a creation.
            if (tagCombinationList.Timestamp == null)
            {
                savedTagCombinationListDto = await _documentDatabase.CreateAsync(tagCombinationListDto, cancellationToken)
                    .ConfigureAwait(false);
            }
            else
            {
                // The stored copy is read first both to confirm the list still exists and to hand
                // observers its prior state.
                tagCombinationListBeforeSave = await GetTagCombinationListAsync(
                    tagCombinationList.TagCombinationListId,
                    cancellationToken)
                    .ConfigureAwait(false);

                if (tagCombinationListBeforeSave == null)
                {
                    // A list missing at update time is reported as a concurrency conflict.
                    throw new DBConcurrencyException("TagCombination not found");
                }

                savedTagCombinationListDto = await _documentDatabase.UpdateAsync(tagCombinationListDto, cancellationToken)
                    .ConfigureAwait(false);
            }

            // A null result from the database still produces a notification, with a null after
            // state.
            var tagCombinationListAfterSave = savedTagCombinationListDto?.CreateTagCombinationList();
            // OnNext runs synchronously after the write, so an exception thrown by the observer
            // reaches the caller even though the data is already saved.
            _tagCombinationListSavedObserver.OnNext(
                new TagCombinationListSaved(tagCombinationListBeforeSave, tagCombinationListAfterSave));

            return tagCombinationListAfterSave;
        }

        public async Task DeleteTagCombinationListAsync(int tagCombinationListId, CancellationToken cancellationToken)
        {
            var tagCombinationList = await GetTagCombinationListAsync(tagCombinationListId, cancellationToken)
                .ConfigureAwait(false);

            if (tagCombinationList != null)
            {
                var documentQuery = DocumentQuery.All
                    .WithIds(tagCombinationListId.ToString())
                    .WithTimestamp(tagCombinationList.Timestamp.Format());

                var documentsDeleted = await _documentDatabase.DeleteAsync<TagCombinationListDto>(
                    documentQuery,
                    cancellationToken)
                    .ConfigureAwait(false);

                // Only a delete of exactly one document is announced; a missing list or a
                // timestamp mismatch passes silently.
                if (documentsDeleted == 1)
                {
                    _tagCombinationListSavedObserver.OnNext(new TagCombinationListSaved(tagCombinationList, null));
                }
            }
        }
    }
}
