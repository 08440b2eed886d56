/*
 * Tests the Win10 sensor provider against a sensors file. The file uses bracketed sections for
 * each device, optionally "Type:Kind", followed by key=value readings and properties. SensorsFile
 * writes that file, points WINRT_SENSORS at it, subscribes to SensorDataReceived, and runs
 * discovery while collecting every result. The tests cover discovery, the property lists, checks
 * on interval, latency, transform and reading type, polled readings and their failure reasons,
 * event start and stop, and the Windows 10 only sensor classes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ActionManager.Win10ActionProvider.Sensors;
using ISHAutomation.CommonResources;
using ISHAutomation.CommonResources.ActionManager.ActionProvider.Sensors;
using SensorViewer.Common.Enums;
using SensorViewer.Common.PropertiesViewModels;
using Win10ActionProvider;
using WinRTActionProvider;
using WinRTActionProvider.Abstract;
using Xunit;

namespace Tests
{
    /// <summary>A sensors file (the WinRT stand-in's devices) for the test, and the provider's discovery on it.</summary>
    public sealed class SensorsFile : IDisposable
    {
        private readonly TempFolder _folder = new TempFolder();
        public readonly Win10SensorDataProvider Provider = new Win10SensorDataProvider();
        public readonly List<GeneralSensorAsyncInitResult> Reported = new List<GeneralSensorAsyncInitResult>();
        public readonly List<SensorRecord> Received = new List<SensorRecord>();

        /// <summary>
        /// The data handler is attached before discovery, so no record from a started sensor is
        /// missed. Both lists are locked because the callbacks may run on other threads.
        /// </summary>
        public SensorsFile(string sensors)
        {
            File.WriteAllText(_folder.File("sensors.txt"), sensors);
            Environment.SetEnvironmentVariable("WINRT_SENSORS", _folder.File("sensors.txt"));
            Provider.SensorDataReceived += (record, error, type) => { lock (Received) Received.Add(record); };
            Provider.StartDiscovery(result => { lock (Reported) Reported.Add(result); });
        }

        /// <summary>
        /// Single throws when discovery found no sensor of that type or more than one without an
        /// exception.
        /// </summary>
        public KeyValuePair<GeneralSensor, WinRTSensor> Sensor(SensorType type) =>
            Reported.Single(r => r.Exception == null && r.Sensor.Key.SensorType == type).Sensor;

        public int ReceivedCount
        {
            get { lock (Received) return Received.Count; }
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("WINRT_SENSORS", null);
            _folder.Dispose();
        }
    }

    public class SensorTests
    {
        /// <summary>
        /// The Accelerometer constant gives a minimum interval of 16, a batch size of 100 and X, Y,
        /// Z values. The Hinge constant is a custom sensor with an interface class and one
        /// property-key reading of 135.5.
        /// </summary>
        private const string Accelerometer = "[Accelerometer]\nDeviceId=ACC-01\nMinimumReportInterval=16\nMaxBatchSize=100\nAccelerationX=0.5\nAccelerationY=-0.25\nAccelerationZ=-1\n";
        private const string Barometer = "[Barometer]\nMinimumReportInterval=100\nStationPressureInHectopascals=1013.25\n";
        private const string Hinge = "[CustomSensor]\nName=Hinge angle sensor\nInterfaceClass={0000001A-766d-4333-8262-27e82dd158b1}\nMinimumReportInterval=50\n{B14C764F-07CF-41E8-9D82-EBE3D0776A6F} 7=135.5\n";

        /// <summary>
        /// Assert.Throws needs the exact type WinRTApiException. The exception is returned so
        /// callers can check its Reason.
        /// </summary>
        private static WinRTApiException Refusal(Action action) => Assert.Throws<WinRTApiException>(action);

        [Fact]
        public void J25_DiscoveryReportsPresentSensorsAndFailuresForAbsentOnes()
        {
            // The file also holds an "Undefined" custom sensor with another interface class, which
            // must not be among the successful results, since Single finds exactly one
            // CustomSensor.
            using (var sensors = new SensorsFile(Accelerometer + Barometer + Hinge +
                "[CustomSensor]\nName=Undefined\nInterfaceClass={0000007F-766d-4333-8262-27e82dd158b1}\nV=1\n[ProximitySensor]\nName=Proximity\nIsDetected=True\n"))
            {
                var found = sensors.Reported.Where(r => r.Exception == null).Select(r => r.Sensor.Key).ToList();
                // Success types are sorted before comparing, so the order of discovery does not
                // matter.
                Assert.Equal(new[] { SensorType.Accelerometer, SensorType.Barometer, SensorType.ProximitySensor, SensorType.CustomSensor },
                    found.Select(s => s.SensorType).OrderBy(t => t).ToArray());
                var hinge = found.Single(s => s.SensorType == SensorType.CustomSensor);
                Assert.Equal("0x1A", hinge.Description);
                Assert.Equal("Hinge angle sensor", hinge.FriendlyName);
                // Sensors missing from the file, such as compass and pedometer, still appear as
                // results that carry an exception.
                Assert.Contains(sensors.Reported, r => r.Exception?.Sensor.SensorType == SensorType.Compass);
                Assert.Contains(sensors.Reported, r => r.Exception?.Sensor.SensorType == SensorType.Pedometer);
                Assert.Equal(found.Count, found.Select(s => s.SensorId).Distinct().Count());
            }
            // With no custom sensor ID defined, the device watcher still finds proximity sensors.
            var definitions = CustomSensorXMLParser.SensorDefinitions.CustomSensors;
            var defined = definitions.CustomSensorsArray;
            definitions.CustomSensorsArray = new CustomSensorDefinition[0];
            try
            {
                using (var sensors = new SensorsFile("[ProximitySensor]\nName=Proximity\nIsDetected=True\n"))
                {
                    Assert.Contains(sensors.Reported, r => r.Exception == null && r.Sensor.Key.SensorType == SensorType.ProximitySensor);
                    Assert.DoesNotContain(sensors.Reported, r => r.Exception?.Message.Contains("custom") == true);
                }
            }
            finally
            {
                definitions.CustomSensorsArray = defined;
            }
        }

        [Fact]
        public void J26_SensorListsItsReadOnlyAndReadWriteProperties()
        {
            using (var sensors = new SensorsFile(Accelerometer))
            {
                var accelerometer = sensors.Sensor(SensorType.Accelerometer);
                // Values come back as strings: Identifier from DeviceId, and MaxBatchSize from the
                // file.
                var properties = accelerometer.Value.GetAllProperties(sensors.Provider, accelerometer.Key).ToList();

                Assert.Equal("ACC-01", properties.Single(p => p.Name == "Identifier").Value);
                Assert.Equal("100", properties.Single(p => p.Name == "MaxBatchSize").Value);
                Assert.True(properties.Single(p => p.Name == "MinimumReportInterval").IsReadOnly);
                // The one writable property whose value is "16", equal to MinimumReportInterval,
                // is expected to be edited as a uint.
                Assert.IsType<UintPropertyViewModel>(properties.Single(p => p.Value == "16" && !p.IsReadOnly));
                Assert.Contains("Landscape", Assert.IsType<EnumPropertyViewModel>(properties.Single(p => p.Value == "None")).Options);
            }
        }

        [Fact]
        public void J27_ReportIntervalAndLatencyAreCheckedAgainstTheSensor()
        {
            using (var sensors = new SensorsFile(Accelerometer + Barometer))
            {
                WinRTSensor accelerometer = sensors.Sensor(SensorType.Accelerometer).Value;
                // 20 is at or above the minimum of 16, so it is accepted and read back.
                accelerometer.SetProperty(ReadWriteSensorProperty.ReportInterval, 20u);
                Assert.Equal(20u, accelerometer.GetProperty(ReadWriteSensorProperty.ReportInterval));
                Assert.Equal(WinRTFailureReason.InvalidPropertyValue, Refusal(() => accelerometer.SetProperty(ReadWriteSensorProperty.ReportInterval, 15u)).Reason);
                // The same number boxed as an int instead of a uint is refused.
                Assert.Equal(WinRTFailureReason.InvalidPropertyValue, Refusal(() => accelerometer.SetProperty(ReadWriteSensorProperty.ReportInterval, 20)).Reason);

                accelerometer.SetProperty(ReadWriteSensorProperty.ReportLatency, 2000u);
                // 2000 is accepted and 2001 refused, so 2000 is the highest latency allowed here.
                Assert.Equal(WinRTFailureReason.InvalidPropertyValue, Refusal(() => accelerometer.SetProperty(ReadWriteSensorProperty.ReportLatency, 2001u)).Reason);

                accelerometer.SetProperty(ReadWriteSensorProperty.Transform, "portrait");
                // "portrait" is accepted regardless of case and read back as "Portrait".
                Assert.Equal("Portrait", accelerometer.GetProperty(ReadWriteSensorProperty.Transform));

                WinRTSensor barometer = sensors.Sensor(SensorType.Barometer).Value;
                // For the barometer the expected reason is InvalidOperation, not
                // InvalidPropertyValue.
                Assert.Equal(WinRTFailureReason.InvalidOperation, Refusal(() => barometer.SetProperty(ReadWriteSensorProperty.ReportInterval, 99u)).Reason);
            }
        }

        [Fact]
        public void J27_ReadingTypeChangeMakesANewInstanceOrFails()
        {
            // The orientation sensor has both an absolute section (W=1) and a Relative one
            // (W=0.5). The inclinometer has only an absolute section, so switching it has nothing
            // to switch to.
            using (var sensors = new SensorsFile("[OrientationSensor]\nW=1\n[OrientationSensor:Relative]\nW=0.5\n[Inclinometer]\nPitchDegrees=1\n"))
            {
                WinRTSensor orientation = sensors.Sensor(SensorType.OrientationSensor).Value;
                orientation.SetProperty(ReadWriteSensorProperty.ReadingType, "relative");
                Assert.Equal("Relative", orientation.GetProperty(ReadWriteSensorProperty.ReadingType));
                // After the switch, polling reads the Relative section's W of 0.5.
                Assert.Equal(0.5, orientation.GetReading(1000).Data[0]);

                WinRTSensor inclinometer = sensors.Sensor(SensorType.Inclinometer).Value;
                Assert.Equal(WinRTFailureReason.OtherReason, Refusal(() => inclinometer.SetProperty(ReadWriteSensorProperty.ReadingType, "Relative")).Reason);
                // The failed change leaves the reading type at Absolute.
                Assert.Equal("Absolute", inclinometer.GetProperty(ReadWriteSensorProperty.ReadingType));

                var received = new List<double>();
                Func<int> count = () => { lock (received) return received.Count; };
                var relative = new Win10RelativeOrientation();
                relative.InitDefault(1000, (record, error, type) => { lock (received) received.Add(record.Data[0]); }).Wait();
                relative.StartEvent();
                relative.SetProperty(ReadWriteSensorProperty.ReadingType, "Absolute");
                // switched is counted after SetProperty returns, so every later record must come
                // from the absolute instance with W=1. Two more records show events carried over
                // to it. Nothing arriving in 400 ms after StopEvent shows the new instance stopped
                // too.
                int switched = count();
                Assert.True(Wait.Until(() => count() >= switched + 2, 3000));
                relative.StopEvent();
                int stopped = count();
                System.Threading.Thread.Sleep(400);
                Assert.Equal(stopped, count());
                Assert.All(received.Skip(switched), w => Assert.Equal(1, w));
            }
            // A change that cannot make the new instance keeps the old one's events going.
            using (var sensors = new SensorsFile("[OrientationSensor]\nMinimumReportInterval=50\nW=1\n[Inclinometer]\nMinimumReportInterval=50\nPitchDegrees=1\n"))
            {
                // With no Relative sections the change fails. Two more events within 3 s show the
                // old instance is still delivering.
                foreach (SensorType type in new[] { SensorType.OrientationSensor, SensorType.Inclinometer })
                {
                    WinRTSensor sensor = sensors.Sensor(type).Value;
                    sensor.StartEvent();
                    Refusal(() => sensor.SetProperty(ReadWriteSensorProperty.ReadingType, "Relative"));
                    int failed = sensors.ReceivedCount;
                    Assert.True(Wait.Until(() => sensors.ReceivedCount >= failed + 2, 3000));
                    sensor.StopEvent();
                }
            }
        }

        [Fact]
        public void J28_PollingGivesEachSensorsRecord()
        {
            using (var sensors = new SensorsFile(Accelerometer + Hinge +
                "[Pedometer]\nWalking.CumulativeSteps=1200\nWalking.CumulativeStepsDuration=1500\nRunning.CumulativeSteps=300\nRunning.CumulativeStepsDuration=900\n" +
                "[ActivitySensor]\nActivity=Running\nConfidence=Low\n"))
            {
                // Data holds X, Y, Z in that order.
                Assert.Equal(new[] { 0.5, -0.25, -1 }, sensors.Sensor(SensorType.Accelerometer).Value.GetReading(1000).Data);

                var steps = Assert.IsType<AggregateSensorRecord>(sensors.Sensor(SensorType.Pedometer).Value.GetReading(1000));
                // The pedometer gives one sub-record per step kind, named in DataString[0].
                // Sorting descending puts "Walking" before "Running". Data[0] is the cumulative
                // steps and Data[1] the duration.
                Assert.Equal(new[] { "Walking", "Running" }, steps.Records.Select(r => r.DataString[0]).OrderByDescending(k => k));
                Assert.Contains(steps.Records, r => r.Data[0] == 1200 && r.Data[1] == 1500);

                var hinge = sensors.Sensor(SensorType.CustomSensor).Value.GetReading(1000);
                // The custom sensor's single value is exposed as one field, Value1.
                Assert.Equal(new[] { "Value1" }, hinge.Metadata[0].DataFields);
                Assert.Equal(new[] { "135.5" }, hinge.DataString);

                // Polling the activity sensor returns null. Its reading is expected to arrive once
                // through SensorDataReceived instead.
                Assert.Null(sensors.Sensor(SensorType.ActivitySensor).Value.GetReading(1000));
                Assert.True(Wait.Until(() => sensors.ReceivedCount == 1, 3000));
                Assert.Equal(new[] { "Running", "Low" }, sensors.Received[0].DataString);
            }
        }

        [Fact]
        public void J28_EmptyAndNullReadingsGiveTheirReasons()
        {
            // None of these sections has a reading value, only a minimum interval. Each type is
            // expected to fail with its own reason.
            using (var sensors = new SensorsFile("[Pedometer]\nMinimumReportInterval=1000\n[Barometer]\nMinimumReportInterval=100\n[Magnetometer]\nMinimumReportInterval=10\n"))
            {
                Assert.Equal(WinRTFailureReason.SensorReadingEmpty, Refusal(() => sensors.Sensor(SensorType.Pedometer).Value.GetReading(1000)).Reason);
                Assert.Equal(WinRTFailureReason.TimeOut, Refusal(() => sensors.Sensor(SensorType.Barometer).Value.GetReading(1000)).Reason);
                Assert.Equal(WinRTFailureReason.GetDataFailed, Refusal(() => sensors.Sensor(SensorType.Magnetometer).Value.GetReading(1000)).Reason);
            }
        }

        [Fact]
        public void J29_EventsDeliverReadingsUntilStopped()
        {
            using (var sensors = new SensorsFile(Barometer))
            {
                WinRTSensor barometer = sensors.Sensor(SensorType.Barometer).Value;
                // Both starts succeed. After one stop, events keep coming, so a second stop is
                // needed before they end, which the 400 ms quiet wait confirms.
                Assert.True(barometer.StartEvent());
                Assert.True(barometer.StartEvent());
                Assert.True(Wait.Until(() => sensors.ReceivedCount >= 2, 3000));
                Assert.True(barometer.StopEvent());
                int once = sensors.ReceivedCount;
                Assert.True(Wait.Until(() => sensors.ReceivedCount >= once + 2, 3000));
                Assert.True(barometer.StopEvent());
                int stopped = sensors.ReceivedCount;
                System.Threading.Thread.Sleep(400);
                Assert.Equal(stopped, sensors.ReceivedCount);
                // The first delivered record carries the file's station pressure.
                Assert.Equal(1013.25, sensors.Received[0].Data[0]);
            }
        }

        [Fact]
        public void Windows10OnlySensorsReadTheirOwnKinds()
        {
            using (var sensors = new SensorsFile("[Accelerometer:Gravity]\nAccelerationZ=-1\n[Accelerometer:Linear]\nAccelerationX=0.2\n" +
                "[OrientationSensor:Relative]\nW=0.7\n[OrientationSensor:Geomagnetic]\nW=0.9\n"))
            {
                var gravity = new Win10Gravity();
                var linear = new Win10LinearAccelerometer();
                var relative = new Win10RelativeOrientation();
                var geomagnetic = new Win10GeomagneticOrientation();
                // Each class is set up directly with a 1000 interval and no callback, waiting on
                // the returned task. Each reads its own kind's section of the file.
                foreach (WinRTSensor sensor in new WinRTSensor[] { gravity, linear, relative, geomagnetic })
                    sensor.InitDefault(1000, null).Wait();

                // Index 2 is Z, matching AccelerationZ in the Gravity section.
                Assert.Equal(-1, gravity.GetReading(1000).Data[2]);
                Assert.Equal(0.2, linear.GetReading(1000).Data[0]);
                Assert.Equal(SensorType.RelativeOrientationSensor, relative.GetReading(1000).Sensor.SensorType);
                // W values are compared to 5 decimal places.
                Assert.Equal(0.7, relative.GetReading(1000).Data[0], 5);
                Assert.Equal(0.9, geomagnetic.GetReading(1000).Data[0], 5);
            }
        }
    }
}
