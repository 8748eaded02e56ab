/*
 * Loads flat key/value settings from one JSON file into a snapshot and gives out updaters seeded
 * with the current values. Commit writes the file, swaps in a new snapshot under _sync and then
 * publishes it to observers. Sections from Get<T> are cached per type and do not come from the
 * file.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Reactive.Subjects;
using System.Text.Json;

namespace Oblatix.ManicTime.Shared
{
    /// <summary>
    /// Settings kept as flat keys in one JSON file; a missing file means all defaults.
    /// </summary>
    public class GlobalAppSettings
    {
        static readonly JsonSerializerOptions FileOptions = new JsonSerializerOptions { WriteIndented = true };
        readonly string _settingsFilePath;
        readonly object _sync = new object();
        readonly Subject<GlobalAppSettingsSnapshot> _updates = new Subject<GlobalAppSettingsSnapshot>();
        readonly ConcurrentDictionary<Type, object> _sections = new ConcurrentDictionary<Type, object>();
        /// <summary>
        /// Replaced as a whole on each commit, and read under the same lock.
        /// </summary>
        GlobalAppSettingsSnapshot _snapshot;

        public GlobalAppSettings(string settingsFilePath)
        {
            _settingsFilePath = settingsFilePath;
            // A missing file gives an empty dictionary, so every key falls back to its default.
            var values = File.Exists(settingsFilePath)
                ? JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(settingsFilePath))
                : new Dictionary<string, JsonElement>();
            _snapshot = new GlobalAppSettingsSnapshot(values);
        }

        public GlobalAppSettingsSnapshot GetSnapshot()
        {
            lock (_sync)
                return _snapshot;
        }

        /// <summary>
        /// Each committed change publishes the new snapshot.
        /// </summary>
        public IObservable<GlobalAppSettingsSnapshot> ObserveUpdates()
        {
            return _updates;
        }

        /// <summary>
        /// The settings section of type T; one instance per type for the life of these settings.
        /// </summary>
        public T Get<T>() where T : new()
        {
            // Under a race the factory may run more than once, but GetOrAdd stores one instance
            // per type, and every caller gets that instance.
            return (T)_sections.GetOrAdd(typeof(T), t => new T());
        }

        public GlobalAppSettingsUpdater GetUpdater()
        {
            // The updater starts from the values of the current snapshot.
            return new GlobalAppSettingsUpdater(this, GetSnapshot().Values);
        }

        internal void Commit(Dictionary<string, JsonElement> values)
        {
            GlobalAppSettingsSnapshot snapshot;
            lock (_sync)
            {
                // Writing inside the lock keeps the file and the snapshot changing in the same
                // order. The snapshot gets its own copy of the dictionary, so later edits to the
                // caller's dictionary do not reach it.
                File.WriteAllText(_settingsFilePath, JsonSerializer.Serialize(values, FileOptions));
                _snapshot = snapshot = new GlobalAppSettingsSnapshot(new Dictionary<string, JsonElement>(values));
            }
            // Observers run after the lock is released, so they do not hold up readers of
            // GetSnapshot.
            _updates.OnNext(snapshot);
        }
    }
}
