/*
 * Stores one record per system environment in the document database. The constructor registers how
 * these records map to documents. The environment id is the key, and the timestamp is not written
 * into the body; instead it is computed and copied back from document metadata.
 * SaveEnvironmentAsync reads the current record first and passes its timestamp along with the new
 * values.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ManicTime.Storage;
using Oblatix.ManicTime.Shared.SystemInformation;
using Shared.Storage.DocumentDb;

namespace Shared.Storage.Timelines.Diagnostics
{
    /// <summary>
    /// An environment that timelines come from, as last seen.
    /// </summary>
    public class TimelineEnvironment
    {
        public string DeviceDisplayName { get; set; }
        public DateTime UpdatedUtcTime { get; set; }
        public string Timestamp { get; set; }
        public SystemEnvironment Environment { get; set; }
    }

    /// <summary>
    /// Keeps the environments that timelines come from, as documents of type "TimelineEnvironment".
    /// </summary>
    public class TimelineEnvironmentDatabase
    {
        readonly DocumentDatabase _documentDatabase;

        public TimelineEnvironmentDatabase(DocumentDatabase documentDatabase)
        {
            _documentDatabase = documentDatabase;
            _documentDatabase.Configure(DocumentConfiguration.Create<TimelineEnvironment>()
                .SetDocumentType("TimelineEnvironment")
                .SetId(e => e.Environment.EnvironmentId, false)
                .DisableSequence()
                .SetComputedTimestamp(e => e.Timestamp, t => RandomSequence.Parse(t).Next().Format())
                .DoNotSerialize(e => e.Timestamp)
                .SetUpdatedUtcTime(e => e.UpdatedUtcTime, true)
                .SetUpdateDocumentMetadata((e, dm) =>
                {
                    // The body does not hold Timestamp, so after a load or save the values the
                    // database assigned are copied onto the entity here.
                    e.Timestamp = dm.Timestamp;
                    e.UpdatedUtcTime = dm.UpdatedUtcTime;
                    return e;
                }));
        }

        public async Task<TimelineEnvironment> SaveEnvironmentAsync(SystemEnvironment environment, CancellationToken cancellationToken)
        {
            // Reads the stored record first so its timestamp can go along with the save. On the
            // first save for an environment, existing is null and null is passed.
            var existing = (await _documentDatabase.GetAsync<TimelineEnvironment>(DocumentQuery.All.WithIds(environment.EnvironmentId), cancellationToken).ConfigureAwait(false)).SingleOrDefault();
            return await _documentDatabase.SaveAsync(
                new TimelineEnvironment { DeviceDisplayName = environment.DeviceName, Environment = environment, Timestamp = existing?.Timestamp },
                existing?.Timestamp,
                true,
                cancellationToken).ConfigureAwait(false);
        }
    }
}
