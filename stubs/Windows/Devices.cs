// Stand-in for the WinRT device enumeration and custom sensor API: the devices are the sensors file's
// [CustomSensor] and [ProximitySensor] sections (see SensorFile.cs), each with its Name and, for custom
// sensors, its InterfaceClass GUID. A device's id has the Windows form \\?\SENSOR#<DeviceId>#<n>#{class}\SENSOR.
// A watcher reports, through Added and then EnumerationCompleted, the devices whose interface class its
// selector names; a selector whose parentheses do not pair is refused.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Windows.Devices.Sensors;
using Windows.Foundation;

namespace Windows.Devices.Enumeration
{
    public sealed class DeviceInformation
    {
        private DeviceInformation(SensorSection section)
        {
            Name = section.Text("Name");
            Id = IdOf(section);
        }

        public string Id { get; }
        public string Name { get; }

        private static string ClassOf(SensorSection section) =>
            section.Type == "ProximitySensor" ? ProximitySensor.InterfaceClass : section.Text("InterfaceClass");

        private static string IdOf(SensorSection section) =>
            @"\\?\SENSOR#" + section.Text("DeviceId", section.Type) + "#" + section.Index + "#" + ClassOf(section) + @"\SENSOR";

        private static IEnumerable<SensorSection> Devices() =>
            SensorSection.ReadAll().Where(s => s.Type == "CustomSensor" || s.Type == "ProximitySensor");

        internal static SensorSection Find(string id) => Devices().FirstOrDefault(s => IdOf(s) == id);

        internal static IEnumerable<DeviceInformation> Matching(string selector)
        {
            // Only the interface class GUIDs in the selector count, and a device matches when its
            // class is any one of them; every other condition of the AQS filter, which Windows
            // would apply, is ignored.
            var classes = new HashSet<string>(Regex.Matches(selector, @"\{[0-9a-fA-F-]{36}\}").Cast<Match>().Select(m => m.Value),
                StringComparer.OrdinalIgnoreCase);
            return Devices().Where(s => classes.Contains(ClassOf(s))).Select(s => new DeviceInformation(s)).ToList();
        }

        /// <summary>An AQS filter whose parentheses do not pair is refused, as Windows refuses it.</summary>
        public static DeviceWatcher CreateWatcher(string aqsFilter)
        {
            int depth = 0;
            foreach (char c in aqsFilter)
                if ((depth += c == '(' ? 1 : c == ')' ? -1 : 0) < 0)
                    break;
            if (depth != 0)
                throw new ArgumentException("The parameter is incorrect.", nameof(aqsFilter));
            return new DeviceWatcher(aqsFilter);
        }
    }

    public sealed class DeviceWatcher
    {
        private readonly string _selector;

        internal DeviceWatcher(string selector)
        {
            _selector = selector;
        }

        public event TypedEventHandler<DeviceWatcher, DeviceInformation> Added;
        public event TypedEventHandler<DeviceWatcher, object> EnumerationCompleted;

        public void Start()
        {
            // Each device is reported once, and then the task ends. A WinRT watcher goes on after
            // EnumerationCompleted, reporting devices later added, removed or updated, until it is
            // stopped.
            Task.Run(() =>
            {
                foreach (DeviceInformation device in DeviceInformation.Matching(_selector))
                    Added?.Invoke(this, device);
                EnumerationCompleted?.Invoke(this, null);
            });
        }

        /// <summary>
        /// Stop does nothing here; in WinRT it ends the watch and raises Stopped, an event this
        /// stub does not have.
        /// </summary>
        public void Stop()
        {
        }
    }
}

namespace Windows.Devices.Sensors.Custom
{
    public sealed class CustomSensor
    {
        private readonly SensorCore _core;
        private readonly ReadingEvent<CustomSensor, CustomSensorReadingChangedEventArgs> _readingChanged = new ReadingEvent<CustomSensor, CustomSensorReadingChangedEventArgs>();
        private CustomSensor(SensorCore core) { _core = core; }

        public static IAsyncOperation<CustomSensor> FromIdAsync(string sensorId) =>
            new AsyncOperation<CustomSensor>(() =>
            {
                SensorSection section = Enumeration.DeviceInformation.Find(sensorId);
                return section != null && section.Type == "CustomSensor" ? new CustomSensor(new SensorCore(section)) : null;
            });

        public string DeviceId => _core.DeviceId;
        public uint MinimumReportInterval => _core.MinimumReportInterval;
        public uint ReportInterval { get => _core.ReportInterval; set => _core.ReportInterval = value; }
        public CustomSensorReading GetCurrentReading() => _core.Section.HasReading ? new CustomSensorReading(_core) : null;

        public event TypedEventHandler<CustomSensor, CustomSensorReadingChangedEventArgs> ReadingChanged
        {
            add => _readingChanged.Change(_core, value, true, this, () => new CustomSensorReadingChangedEventArgs(GetCurrentReading()));
            remove => _readingChanged.Change(_core, value, false, this, null);
        }
    }

    /// <summary>Its properties are the section's other lines, keyed as the device reports them ("{GUID} n").</summary>
    public sealed class CustomSensorReading : SensorReading
    {
        private static readonly string[] Settings = { "DeviceId", "MinimumReportInterval", "Name", "InterfaceClass" };

        internal CustomSensorReading(SensorCore c) : base(c)
        {
            Properties = c.Section.Values.Where(p => !Settings.Contains(p.Key))
                .ToDictionary(p => p.Key, p => (object)(double.TryParse(p.Value, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var number) ? number : (object)p.Value));
        }

        public IReadOnlyDictionary<string, object> Properties { get; }
    }

    public sealed class CustomSensorReadingChangedEventArgs
    {
        internal CustomSensorReadingChangedEventArgs(CustomSensorReading reading) { Reading = reading; }
        public CustomSensorReading Reading { get; }
    }
}
