using System;
using System.Collections.Generic;
using System.Linq;
using ManicTime.Storage;
using Oblatix.ManicTime.Shared.SystemInformation;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.ChangeLogs.Schema;

namespace Shared.Storage.Timelines
{
    /// <summary>
    /// An immutable timeline: every change gives a new one. A master has only its public change log; a replica of a
    /// timeline held elsewhere also has a private change log of local changes not yet published.
    /// </summary>
    public class Timeline
    {
        public Timeline(string timelineKey, string name, ChangeLogSchema schema, SystemEnvironment homeEnvironment, ChangeLog publicChangeLog, ChangeLog privateChangeLog, TimelineProperties properties)
        {
            TimelineKey = timelineKey;
            Name = name;
            Schema = schema;
            HomeEnvironment = homeEnvironment;
            PublicChangeLog = publicChangeLog;
            PrivateChangeLog = privateChangeLog;
            Properties = properties ?? new TimelineProperties();
        }

        public string TimelineKey { get; }
        public string Name { get; }
        public ChangeLogSchema Schema { get; }
        public SystemEnvironment HomeEnvironment { get; }
        public ChangeLog PublicChangeLog { get; }
        public ChangeLog PrivateChangeLog { get; }
        public TimelineProperties Properties { get; }

        public string EnvironmentId
        {
            get { return HomeEnvironment?.EnvironmentId; }
        }

        public Timeline SetProperty(string name, string value, bool isPublic)
        {
            var properties = new TimelineProperties(Properties) { [name] = TimelineProperty.Create(name, value, isPublic) };
            return With(PublicChangeLog, PrivateChangeLog, properties);
        }

        public Timeline DeleteProperty(string name)
        {
            var properties = new TimelineProperties(Properties);
            properties.Remove(name);
            return With(PublicChangeLog, PrivateChangeLog, properties);
        }

        /// <summary>
        /// Changes made here: a replica keeps them private, a master publishes them at once. Each gets the next id.
        /// </summary>
        public Timeline AddChanges(params Change[] changes)
        {
            if (PrivateChangeLog != null)
                return With(PublicChangeLog, Append(PrivateChangeLog, changes, PrivateChangeLog.LastChangeId ?? PublicChangeLog.LastChangeId, true), Properties);
            return With(Append(PublicChangeLog, changes, PublicChangeLog.LastChangeId, false), null, Properties);
        }

        /// <summary>
        /// Gives the private changes new ids that follow afterChangeId, so they can be published after it.
        /// </summary>
        public Timeline PreparePrivateChanges(RandomSequence afterChangeId)
        {
            return With(PublicChangeLog, Append(ChangeLog.Empty, PrivateChangeLog.Changes, afterChangeId, true), Properties);
        }

        /// <summary>
        /// Appends published changes as they are; private changes with the same ids are no longer private.
        /// </summary>
        public Timeline AddPublicChanges(Change[] changes)
        {
            if (changes.Length == 0)
                return this;
            var publicChanges = changes.Select(c => c.With(c.ChangeId, false)).ToArray();
            var published = new HashSet<RandomSequence>(publicChanges.Select(c => c.ChangeId));
            var privateChangeLog = PrivateChangeLog == null
                ? null
                : new ChangeLog(PrivateChangeLog.LastChangeId, PrivateChangeLog.Changes.Where(c => !published.Contains(c.ChangeId)).ToArray());
            return With(new ChangeLog(publicChanges.Last().ChangeId, PublicChangeLog.Changes.Concat(publicChanges).ToArray()), privateChangeLog, Properties);
        }

        /// <summary>
        /// A master becomes a replica whose existing changes are all private, waiting to be published.
        /// </summary>
        public Timeline ToReplica()
        {
            return With(ChangeLog.Empty, Append(ChangeLog.Empty, PublicChangeLog.Changes, null, true), Properties);
        }

        /// <summary>
        /// A replica becomes a master; its private changes follow the public ones.
        /// </summary>
        public Timeline ToMaster()
        {
            return With(Append(PublicChangeLog, PrivateChangeLog.Changes, PublicChangeLog.LastChangeId, false), null, Properties);
        }

        Timeline With(ChangeLog publicChangeLog, ChangeLog privateChangeLog, TimelineProperties properties)
        {
            return new Timeline(TimelineKey, Name, Schema, HomeEnvironment, publicChangeLog, privateChangeLog, properties);
        }

        static ChangeLog Append(ChangeLog changeLog, Change[] changes, RandomSequence afterChangeId, bool isPrivate)
        {
            var changeId = afterChangeId;
            var appended = changes.Select(c =>
            {
                changeId = changeId?.Next() ?? RandomSequence.Create(1);
                return c.With(changeId, isPrivate);
            }).ToArray();
            return new ChangeLog(changeId, changeLog.Changes.Concat(appended).ToArray());
        }
    }

    public class TimelineProperty
    {
        public TimelineProperty(string name, string value, bool isPublic)
        {
            Name = name;
            Value = value;
            IsPublic = isPublic;
        }

        public string Name { get; }
        public string Value { get; }
        public bool IsPublic { get; }

        public static TimelineProperty Create(string name, string value, bool isPublic)
        {
            return new TimelineProperty(name, value, isPublic);
        }
    }

    public class TimelineProperties : Dictionary<string, TimelineProperty>
    {
        public TimelineProperties()
        {
        }

        public TimelineProperties(IDictionary<string, TimelineProperty> properties) : base(properties)
        {
        }

        public TimelineProperty GetValueOrDefault(string name)
        {
            return TryGetValue(name, out var property) ? property : null;
        }
    }

    /// <summary>
    /// Property changes collected to be made together, each Set or Delete giving a new collection.
    /// </summary>
    public class TimelinePropertyUpdates
    {
        readonly (string Name, TimelineProperty Property)[] _updates;

        public TimelinePropertyUpdates() : this(new (string, TimelineProperty)[0])
        {
        }

        TimelinePropertyUpdates((string, TimelineProperty)[] updates)
        {
            _updates = updates;
        }

        public TimelinePropertyUpdates Set(string name, string value, bool isPublic)
        {
            return new TimelinePropertyUpdates(_updates.Append((name, TimelineProperty.Create(name, value, isPublic))).ToArray());
        }

        public TimelinePropertyUpdates Delete(string name)
        {
            return new TimelinePropertyUpdates(_updates.Append((name, (TimelineProperty)null)).ToArray());
        }
    }

    public class TimelineNotFoundException : Exception
    {
        public TimelineNotFoundException(string timelineKey) : base(string.Format("Timeline '{0}' not found.", timelineKey))
        {
            TimelineKey = timelineKey;
        }

        public string TimelineKey { get; }
    }
}
