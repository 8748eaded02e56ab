/*
 * Defines the timeline data shapes: a timeline with owner, schema, environments, changes, links
 * and properties, a list wrapper, name/value properties and update info. Only
 * V3TimelineSchemaResource has logic. It turns a ChangeLogSchemaType chain into nested resources
 * and back by recursing through BaseType and BaseSchema.
 */
using System;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.ChangeLogs.Schema;

namespace ManicTime.Client.ServerCommunication.V3.Resources
{
    public class TimelineResource
    {
        public TimelineResource()
        {
        }

        public string TimelineKey { get; set; }
        public string PublishKey { get; set; }
        public string Name { get; set; }
        public V3UserResource Owner { get; set; }
        public V3TimelineSchemaResource Schema { get; set; }
        public V3SystemEnvironment HomeEnvironment { get; set; }
        public string DeviceDisplayName { get; set; }
        public V3TimelineUpdateResource LastUpdate { get; set; }
        public string LastChangeId { get; set; }
        public string LastGarbageCollectedChangeId { get; set; }
        public string UpdateProtocol { get; set; }
        public string UpdateState { get; set; }
        public string Timestamp { get; set; }
        /// <summary>
        /// Declared bool? rather than bool, so null is a third state alongside true and false.
        /// </summary>
        public bool? Republish { get; set; }
        public V3ChangeResource[] Changes { get; set; }
        /// <summary>
        /// Can be searched by relation name with the Url extension, which returns null when this
        /// array is null.
        /// </summary>
        public Link[] Links { get; set; }
        public V3TimelinePropertyResource[] Properties { get; set; }
    }

    public class V3TimelinePropertyResource
    {
        public V3TimelinePropertyResource()
        {
        }

        public string Name { get; set; }
        public string Value { get; set; }
    }

    public class V3TimelineSchemaResource
    {
        public V3TimelineSchemaResource()
        {
        }

        public string Name { get; set; }
        public string Version { get; set; }
        public V3TimelineSchemaResource BaseSchema { get; set; }

        /// <summary>
        /// Recursion stops at a null BaseType. For example, schema A on base B gives resource A
        /// whose BaseSchema is B, and B's BaseSchema is null.
        /// </summary>
        public static V3TimelineSchemaResource Create(ChangeLogSchemaType schemaType)
        {
            // Returning null here is what ends the recursion at the bottom of the chain.
            if (schemaType == null) return null;

            var resource = new V3TimelineSchemaResource()
            {
                Name = schemaType.Name,
                Version = schemaType.Version.ToString(),
                BaseSchema = Create(schemaType.BaseType),
            };

            return resource;
        }

        public ChangeLogSchemaType CreateSchemaType()
        {
            // Builds the base chain first, innermost schema ending at a null BaseSchema, so each
            // ChangeLogSchemaType can be constructed with its base already made.
            var baseSchema = BaseSchema?.CreateSchemaType();
            // System.Version.Parse needs two to four numeric parts, for example "1.2". It throws
            // ArgumentNullException on a null Version and throws on malformed text, at any level
            // of the chain.
            var result = new ChangeLogSchemaType(baseSchema, Name, System.Version.Parse(Version));
            return result;
        }
    }

    public class TimelinesResource
    {
        public TimelinesResource()
        {
        }

        public TimelineResource[] Timelines { get; set; }
    }

    public class V3TimelineUpdateResource
    {
        public V3TimelineUpdateResource()
        {
        }

        public DateTimeOffset UpdatedUtcTime { get; set; }
        public V3SystemEnvironment Environment { get; set; }
    }
}
