// Stand-in for the WinRT sensor API: the sensors present are the sections of the sensors file named by
// the environment variable WINRT_SENSORS. "[Type]" starts a sensor ("[Type:Variant]" for a kind such as
// Accelerometer:Gravity, OrientationSensor:Relative); "Name=value" lines below it give its settings
// (DeviceId, MinimumReportInterval, MaxBatchSize, PowerInMilliwatts; for devices Name and InterfaceClass)
// and its reading's values by the reading's property names. A sensor whose section gives no reading
// values answers a null reading. A sensor the file doesn't list is missing: GetDefault answers null.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;

namespace Windows.Devices.Sensors
{
    internal class SensorSection
    {
        private static readonly string[] Settings =
            { "DeviceId", "MinimumReportInterval", "MaxBatchSize", "PowerInMilliwatts", "Name", "InterfaceClass", "SupportedActivities" };

        internal string Type;
        internal int Index;
        internal readonly Dictionary<string, string> Values = new Dictionary<string, string>();

        internal static List<SensorSection> ReadAll()
        {
            var sections = new List<SensorSection>();
            string file = Environment.GetEnvironmentVariable("WINRT_SENSORS");
            if (string.IsNullOrEmpty(file) || !File.Exists(file))
                return sections;
            foreach (string raw in File.ReadAllLines(file))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                    sections.Add(new SensorSection { Type = line.Substring(1, line.Length - 2).Trim(), Index = sections.Count });
                else if (sections.Count > 0 && line.Contains("="))
                    sections[sections.Count - 1].Values[line.Substring(0, line.IndexOf('=')).Trim()] = line.Substring(line.IndexOf('=') + 1).Trim();
            }
            return sections;
        }

        internal static SensorSection Find(string type) =>
            ReadAll().FirstOrDefault(s => string.Equals(s.Type, type, StringComparison.OrdinalIgnoreCase));

        internal string Text(string name, string otherwise = "") => Values.TryGetValue(name, out var v) ? v : otherwise;

        internal double Number(string name) =>
            double.TryParse(Text(name), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : 0;

        internal T Enum<T>(string name) where T : struct =>
            System.Enum.TryParse(Text(name), true, out T v) ? v : default(T);

        internal bool HasReading => Values.Keys.Any(k => !Settings.Contains(k));
    }

    /// <summary>What every sensor instance keeps: its section, its settings, and the reading events at the report interval.</summary>
    internal class SensorCore
    {
        internal readonly SensorSection Section;
        private Timer _timer;
        private Action _raise;

        internal SensorCore(SensorSection section)
        {
            Section = section;
            MinimumReportInterval = (uint)section.Number("MinimumReportInterval");
            ReportInterval = MinimumReportInterval;
            MaxBatchSize = (uint)section.Number("MaxBatchSize");
        }

        internal static T Open<T>(string type, Func<SensorCore, T> create) where T : class
        {
            SensorSection section = SensorSection.Find(type);
            return section == null ? null : create(new SensorCore(section));
        }

        internal string DeviceId => Section.Text("DeviceId", Section.Type + "#" + Section.Index);
        internal uint MinimumReportInterval;
        internal uint ReportInterval;
        internal uint MaxBatchSize;
        internal uint ReportLatency;
        internal Graphics.Display.DisplayOrientations ReadingTransform;

        /// <summary>While subscribed, raises the reading event every report interval (100 ms for a sensor without one).</summary>
        internal void Watch(bool subscribed, Action raise)
        {
            lock (this)
            {
                _raise = raise;
                if (subscribed && _timer == null)
                {
                    int interval = ReportInterval > 0 ? (int)ReportInterval : 100;
                    _timer = new Timer(_ => _raise?.Invoke(), null, interval, interval);
                }
                else if (!subscribed && _timer != null)
                {
                    _timer.Dispose();
                    _timer = null;
                }
            }
        }
    }
}
