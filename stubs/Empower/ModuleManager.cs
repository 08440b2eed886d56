// Stand-in for the Module Manager service, hub side: reads the bays the agents and the user write
// (see Bays.cs) and raises PropertiesChanged and StatusChanged when a bay's files change.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Brimeto.Empower.Common;

namespace Brimeto.Empower.Manager
{
    public class PropertiesChangeEventArgs : EventArgs
    {
        /// <summary>The pairs that changed; null when the module was removed.</summary>
        public Dictionary<string, string> KeyValuePairChanges { get; set; }
    }

    public class StatusChangedEventArgs : EventArgs
    {
        public IModuleStatus Status { get; set; }
    }

    public class ModuleManager
    {
        private static readonly Lazy<ModuleManager> _instance = new Lazy<ModuleManager>(() => new ModuleManager());
        public static ModuleManager Instance => _instance.Value;

        private readonly Dictionary<uint, Dictionary<string, string>> _seenProperties = new Dictionary<uint, Dictionary<string, string>>();
        private readonly Dictionary<uint, ModuleStatus.DetailedState> _seenStates = new Dictionary<uint, ModuleStatus.DetailedState>();
        private readonly Timer _watch;

        public event EventHandler<PropertiesChangeEventArgs> PropertiesChanged;
        public event EventHandler<StatusChangedEventArgs> StatusChanged;

        private ModuleManager()
        {
            foreach (uint bay in Bays.All())
            {
                _seenProperties[bay] = GetProperties(bay);
                _seenStates[bay] = ((IModuleStatus)Bays.Status(bay)).DetailedState;
            }
            _watch = new Timer(_ => Watch(), null, 200, Timeout.Infinite);
        }

        public IModuleStatus GetModuleStatus(uint moduleBayIndex) => Bays.Status(moduleBayIndex);

        /// <summary>The properties the bay's agent stored; null when no module sits in the bay.</summary>
        public Dictionary<string, string> GetProperties(uint moduleBayIndex) =>
            Bays.Read(Bays.PathOf(moduleBayIndex, "txt")) == null
                ? null
                : Bays.Read(Bays.PathOf(moduleBayIndex, "properties")) ?? new Dictionary<string, string>();

        public void NotifyUserEnable(uint moduleBayIndex, bool isSet)
        {
            Bays.Record(moduleBayIndex, "NotifyUserEnable", isSet.ToString());
        }

        private void Watch()
        {
            try
            {
                foreach (uint bay in Bays.All())
                {
                    IModuleStatus status = Bays.Status(bay);
                    if (!_seenStates.TryGetValue(bay, out var state) || state != status.DetailedState)
                    {
                        _seenStates[bay] = status.DetailedState;
                        StatusChanged?.Invoke(this, new StatusChangedEventArgs { Status = status });
                    }

                    var properties = GetProperties(bay);
                    _seenProperties.TryGetValue(bay, out var seen);
                    _seenProperties[bay] = properties;
                    if (properties == null && seen != null)
                    {
                        PropertiesChanged?.Invoke(this, new PropertiesChangeEventArgs());
                    }
                    else if (properties != null)
                    {
                        var changes = properties.Where(p => seen == null || !seen.TryGetValue(p.Key, out var old) || old != p.Value)
                            .ToDictionary(p => p.Key, p => p.Value);
                        if (changes.Count > 0)
                            PropertiesChanged?.Invoke(this, new PropertiesChangeEventArgs { KeyValuePairChanges = changes });
                    }
                }
            }
            finally
            {
                _watch.Change(200, Timeout.Infinite);
            }
        }
    }
}
