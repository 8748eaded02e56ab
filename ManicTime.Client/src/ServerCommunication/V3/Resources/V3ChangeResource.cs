/*
 * Converts a change-log Change to and from a text-based form. Create flattens the change id and
 * the change type enum to strings. CreateChange parses those strings back and fills in the values
 * the resource does not carry.
 */
using System;
using Oblatix.ManicTime.Shared;
using ManicTime.Storage;
using Shared.Storage.Timelines.ChangeLogs;

namespace ManicTime.Client.ServerCommunication.V3.Resources
{
    public class V3ChangeResource
    {
        public V3ChangeResource()
        {
        }

        public string ChangeId { get; set; }
        public string ChangeType { get; set; }
        public int EntityId { get; set; }
        public string EntityType { get; set; }
        public EntityValues OldValues { get; set; }
        public EntityValues NewValues { get; set; }

        public static V3ChangeResource Create(Change change)
        {
            // A null change maps to a null resource rather than throwing, so callers can convert
            // optional changes directly.
            if (change == null) return null;

            var result = new V3ChangeResource()
            {
                ChangeId = change.ChangeId.Format(),
                ChangeType = change.ChangeType.ToString(),
                EntityId = change.EntityId,
                EntityType = change.EntityType,
                OldValues = change.OldValues,
                NewValues = change.NewValues,
            };

            return result;
        }

        public Change CreateChange()
        {
            var result = new Change(
                RandomSequence.Parse(ChangeId),
                (ChangeType)Enum.Parse(typeof(ChangeType), ChangeType),
                EntityType,
                EntityId,
                OldValues,
                NewValues,
                false,
                Clock.DateTimeUtcNow());

            return result;
        }
    }
}
