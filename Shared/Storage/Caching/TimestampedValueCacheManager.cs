using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using ManicTime.Storage;

namespace Shared.Storage.Caching
{
    /// <summary>
    /// A value that changed in a cache; NewValue is null when the value was removed.
    /// </summary>
    public class CachedValueUpdated<TKey, TValue>
    {
        public CachedValueUpdated(TKey key, TValue oldValue, TValue newValue)
        {
            Key = key;
            OldValue = oldValue;
            NewValue = newValue;
        }

        public TKey Key { get; }
        public TValue OldValue { get; }
        public TValue NewValue { get; }
    }

    /// <summary>
    /// Values by key, each replaced only by one with a newer timestamp. Not thread-safe: callers lock.
    /// </summary>
    public class TimestampedValueCacheManager<TKey, TValue> where TValue : class
    {
        readonly Func<TValue, RandomSequence> _timestampSelector;
        readonly Func<TValue, TKey> _keySelector;
        readonly Dictionary<TKey, TValue> _values = new Dictionary<TKey, TValue>();
        Stopwatch _sinceListUpdate;

        public TimestampedValueCacheManager(Func<TValue, RandomSequence> timestampSelector, Func<TValue, TKey> keySelector)
        {
            _timestampSelector = timestampSelector;
            _keySelector = keySelector;
        }

        public TValue[] Values
        {
            get { return _values.Values.ToArray(); }
        }

        /// <summary>
        /// True until the whole list was loaded, and when that was longer than maxAge ago.
        /// </summary>
        public bool IsListStale(TimeSpan maxAge)
        {
            return _sinceListUpdate == null || _sinceListUpdate.Elapsed >= maxAge;
        }

        /// <summary>
        /// Takes a freshly loaded list: newer values replace cached ones, and values that were in the list before
        /// (valuesBefore) but are missing now are removed.
        /// </summary>
        public IEnumerable<CachedValueUpdated<TKey, TValue>> UpdateList(TValue[] valuesBefore, TValue[] values)
        {
            var updates = values.Select(v => Update(_keySelector(v), v)).Where(u => u != null).ToList();
            var keys = new HashSet<TKey>(values.Select(_keySelector));
            updates.AddRange(valuesBefore.Select(_keySelector).Where(k => !keys.Contains(k)).Select(k => Update(k, null)).Where(u => u != null));
            _sinceListUpdate = Stopwatch.StartNew();
            return updates;
        }

        /// <summary>
        /// A null value removes the key. Returns null when nothing changed.
        /// </summary>
        public CachedValueUpdated<TKey, TValue> Update(TKey key, TValue value)
        {
            _values.TryGetValue(key, out var oldValue);
            if (value == null)
            {
                if (oldValue == null)
                    return null;
                _values.Remove(key);
            }
            else
            {
                if (oldValue != null && Compare(_timestampSelector(value), _timestampSelector(oldValue)) <= 0)
                    return null;
                _values[key] = value;
            }
            return new CachedValueUpdated<TKey, TValue>(key, oldValue, value);
        }

        static int Compare(RandomSequence a, RandomSequence b)
        {
            return a == null ? (b == null ? 0 : -1) : a.CompareTo(b);
        }
    }
}
