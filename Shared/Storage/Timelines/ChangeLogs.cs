/*
 * Defines the change records of a timeline and the fixed list of timeline schemas. A Change holds
 * one entity's old and new property values under a sequence id. With copies a Change under a new
 * id and privacy flag. A ChangeLog bundles changes with the id of the last one. Schema types form
 * a chain through BaseType, and ChangeLogSchemas lists two kinds, both based on Timeline.
 */
using System;
using System.Collections.Generic;
using ManicTime.Storage;

namespace Shared.Storage.Timelines.ChangeLogs
{
    public enum ChangeType
    {
        Create,
        Update,
        Delete,
    }

    /// <summary>
    /// Property values of an entity, by property name.
    /// </summary>
    public class EntityValues : Dictionary<string, string>
    {
    }

    /// <summary>
    /// One change of one entity of a timeline; private changes are local ones not yet published.
    /// </summary>
    public class Change
    {
        /// <summary>
        /// Stores the arguments as given. Nothing checks that ChangeType agrees with which value
        /// sets are present.
        /// </summary>
        public Change(RandomSequence changeId, ChangeType changeType, string entityType, int entityId, EntityValues oldValues, EntityValues newValues, bool isPrivate, DateTime createdUtcTime)
        {
            ChangeId = changeId;
            ChangeType = changeType;
            EntityType = entityType;
            EntityId = entityId;
            OldValues = oldValues;
            NewValues = newValues;
            IsPrivate = isPrivate;
            CreatedUtcTime = createdUtcTime;
        }

        public RandomSequence ChangeId { get; }
        public ChangeType ChangeType { get; }
        public string EntityType { get; }
        public int EntityId { get; }
        public EntityValues OldValues { get; }
        public EntityValues NewValues { get; }
        public bool IsPrivate { get; }
        public DateTime CreatedUtcTime { get; }

        /// <summary>
        /// Everything else is kept, including CreatedUtcTime. The copy shares the same OldValues
        /// and NewValues dictionary instances with the original.
        /// </summary>
        public Change With(RandomSequence changeId, bool isPrivate)
        {
            return new Change(changeId, ChangeType, EntityType, EntityId, OldValues, NewValues, isPrivate, CreatedUtcTime);
        }
    }

    /// <summary>
    /// Changes in order; LastChangeId is the id of the last one, or null for none.
    /// </summary>
    public class ChangeLog
    {
        /// <summary>
        /// A shared empty log with a null LastChangeId and a zero-length array.
        /// </summary>
        public static readonly ChangeLog Empty = new ChangeLog(null, new Change[0]);

        /// <summary>
        /// LastChangeId is taken as given and is not checked against the id of the last change in
        /// the array.
        /// </summary>
        public ChangeLog(RandomSequence lastChangeId, Change[] changes)
        {
            LastChangeId = lastChangeId;
            Changes = changes;
        }

        public RandomSequence LastChangeId { get; }
        public Change[] Changes { get; }
    }
}

namespace Shared.Storage.Timelines.ChangeLogs.Schema
{
    public class ChangeLogSchemaType
    {
        /// <summary>
        /// BaseType is null for a root type such as Timeline; derived types point to their root
        /// instance.
        /// </summary>
        public ChangeLogSchemaType(ChangeLogSchemaType baseType, string name, Version version)
        {
            BaseType = baseType;
            Name = name;
            Version = version;
        }

        public ChangeLogSchemaType BaseType { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    public class ChangeLogSchema
    {
        public ChangeLogSchema(ChangeLogSchemaType type)
        {
            Type = type;
        }

        public ChangeLogSchemaType Type { get; }
    }

    /// <summary>
    /// The kinds of timeline the client keeps.
    /// </summary>
    public static class ChangeLogSchemas
    {
        public static readonly ChangeLogSchemaType Timeline = new ChangeLogSchemaType(null, "Timeline", new Version(1, 0));

        /// <summary>
        /// Both schemas reference the same Timeline instance as their base.
        /// </summary>
        public static readonly ChangeLogSchema[] All =
        {
            new ChangeLogSchema(new ChangeLogSchemaType(Timeline, "Activities", new Version(1, 0))),
            new ChangeLogSchema(new ChangeLogSchemaType(Timeline, "Tags", new Version(1, 0))),
        };
    }
}
