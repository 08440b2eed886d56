// The sensor host's part of the example: SensorHost [event seconds]
// creates the plug-in's Win10SensorDataProvider, starts discovery and prints each sensor reported (or
// its failure); then for each sensor its properties and one reading, a report interval it accepts and,
// where it has a minimum above 0, one below it (with the refusal), and the readings its events deliver
// for a moment.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using ISHAutomation.CommonResources;
using SensorViewer.Common.Enums;
using WinRTActionProvider;
using WinRTActionProvider.Abstract;
using Win10ActionProvider;

namespace SensorHost
{
    static class Program
    {
        static void Main(string[] args)
        {
            // The optional argument is in seconds and parsed with the invariant culture, so "2.5"
            // gives 2500 ms; with no argument the wait is 1000 ms.
            int eventMs = (int)(1000 * (args.Length > 0 ? double.Parse(args[0], System.Globalization.CultureInfo.InvariantCulture) : 1));
            var provider = new Win10SensorDataProvider();
            // One handler serves events from all sensors: a record is shown through Show,
            // otherwise the error's message.
            provider.SensorDataReceived += (record, error, type) => Console.WriteLine("  event " + type + ": " + (record != null ? Show(record) : error?.Message));

            var sensors = new List<KeyValuePair<GeneralSensor, WinRTSensor>>();
            // The list is read after StartDiscovery returns, so only sensors reported by then are
            // examined. The lock keeps adds and console lines from concurrent callbacks apart.
            provider.StartDiscovery(result =>
            {
                lock (sensors)
                {
                    if (result.Exception != null)
                    {
                        // A failure not tied to one sensor has no Sensor and is labelled
                        // "sensors".
                        Console.WriteLine($"Failed: {result.Exception.Sensor?.SensorType.ToString() ?? "sensors"}: {result.Exception.Message}");
                        return;
                    }
                    var sensor = result.Sensor.Key;
                    Console.WriteLine($"Sensor: {sensor.SensorType} #{sensor.SensorId} '{sensor.FriendlyName}' {sensor.Description}");
                    sensors.Add(result.Sensor);
                }
            });

            // Sorting by id gives a fixed output order whatever order discovery reported the
            // sensors in.
            foreach (var pair in sensors.OrderBy(s => s.Key.SensorId))
            {
                GeneralSensor general = pair.Key;
                WinRTSensor sensor = pair.Value;
                Console.WriteLine($"{general.SensorType} #{general.SensorId}:");
                var properties = sensor.GetAllProperties(provider, general).ToList();
                foreach (var property in properties)
                    Console.WriteLine($"  {property.Name}{(property.IsReadOnly ? "" : " (read-write)")} = {property.Value ?? property.Error?.Message}");

                Try("reading", () => Show(sensor.GetReading(1000)));

                // A missing or non-numeric minimum leaves 0, so interval 0 is tried and the
                // below-minimum step is skipped. With "16", 16 is set and then 15 is tried.
                uint.TryParse(properties.FirstOrDefault(p => p.Name == "MinimumReportInterval")?.Value, out uint minimum);
                Try($"report interval {minimum}", () => { sensor.SetProperty(ReadWriteSensorProperty.ReportInterval, minimum); return "set"; });
                // The check also keeps minimum - 1 from wrapping the uint round to 4294967295.
                if (minimum > 0)
                    Try($"report interval {minimum - 1}", () => { sensor.SetProperty(ReadWriteSensorProperty.ReportInterval, minimum - 1); return "set"; });

                // Readings during the sleep arrive through SensorDataReceived; a sensor whose
                // StartEvent returns false is not listened to.
                if (sensor.StartEvent())
                {
                    Thread.Sleep(eventMs);
                    sensor.StopEvent();
                }
                // Disconnect runs for every sensor, whether or not its events were started.
                sensor.Disconnect();
            }
        }

        static void Try(string what, Func<string> action)
        {
            string result;
            try
            {
                result = action();
            }
            catch (WinRTApiException e)
            {
                // Only WinRTApiException is caught; any other exception ends the program.
                result = $"refused ({e.Reason}): {e.Message}";
            }
            Console.WriteLine($"  {what}: {result}");
        }

        static string Show(SensorRecord record)
        {
            if (record == null)
                return "(answered through the data handler)";
            // The parts of an aggregate are shown one by one and joined by " | ".
            if (record is AggregateSensorRecord aggregate)
                return string.Join(" | ", aggregate.Records.Select(Show));
            var values = (record.Data ?? new double[0]).Select(d => d.ToString(System.Globalization.CultureInfo.InvariantCulture))
                .Concat(record.DataString ?? new string[0]).ToList();
            string[] fields = record.Metadata?.FirstOrDefault()?.DataFields ?? new string[0];
            // Numbers come first, then strings, labelled by position with the first metadata's
            // field names, and any extra value is called "value" plus its index. A proximity
            // record with Data {120} and DataString {"True"} gives "DistanceInMillimeters=120,
            // IsDetected=True".
            return string.Join(", ", values.Select((v, i) => (i < fields.Length ? fields[i] : "value" + i) + "=" + v));
        }
    }
}
