/*
 * Builds the set of sensors for a Windows 10 host and reports each one through a callback. The
 * base class calls InitializeListOfSupportedSensors, which stores the callback and starts one
 * initialization task per built-in sensor type, plus one task that enumerates custom and proximity
 * devices. That enumeration builds a device selector from the custom sensor definitions and runs a
 * DeviceWatcher until its first enumeration completes. Each device it adds becomes a proximity or
 * custom sensor and is handed to the same callback. GetCorrespondingReadWriteProperty maps
 * writable sensor properties to view models for editing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ActionManager.Win10ActionProvider.Sensors;
using ActionManager.Win10ActionProvider.Sensors.InheritedFromWin8Sensors;
using ISHAutomation;
using ISHAutomation.CommonResources;
using SensorViewer.Common;
using SensorViewer.Common.Enums;
using SensorViewer.Common.PropertiesViewModels;
using WinRTActionProvider;
using WinRTActionProvider.Abstract;
using Windows.Devices.Enumeration;
using Windows.Foundation;
using Windows.Graphics.Display;
using Windows.Devices.Sensors;
using ISHAutomation.CommonResources.ActionManager.ActionProvider.Sensors;

namespace Win10ActionProvider
{
    public class Win10SensorDataProvider : WinRTSensorDataProvider
    {
        /// <summary>
        /// Used only while InitCustomSensor waits for the first enumeration; afterwards it is
        /// stopped and its handlers are removed.
        /// </summary>
        private DeviceWatcher _watcher;
        /// <summary>
        /// Shared by the built-in initialization path and the device watcher path; both the Added
        /// handler and the error path of InitCustomSensor call it.
        /// </summary>
        private Action<GeneralSensorAsyncInitResult> _newSensorEvent;

        protected override Task[] InitializeListOfSupportedSensors(
            Action<GeneralSensorAsyncInitResult> newSensorEvent)
        {
            // Stored before the task list is built, because InitCustomSensor starts running inside
            // the list initializer and can raise results at once.
            _newSensorEvent = newSensorEvent;

            var tasksList = new List<Task>
            {
                InitCustomSensor(),
                InitializeSensor(new Win10Accelerometer(),newSensorEvent),
                InitializeSensor(new Win10Compass(), newSensorEvent),
                InitializeSensor(new Win10Gyrometer(),newSensorEvent),
                InitializeSensor(new Win10Inclinometer(),newSensorEvent),
                InitializeSensor(new Win10LightSensor(),newSensorEvent),
                InitializeSensor(new Win10OrientationSensor(),newSensorEvent),
                InitializeSensor(new Win10SimpleOrientationSensor(),newSensorEvent),
                InitializeSensor(new Win10ActivitySensor(),newSensorEvent),
                InitializeSensor(new Win10Altimeter(),newSensorEvent),
                InitializeSensor(new Win10Barometer(),newSensorEvent),
                InitializeSensor(new Win10Magnetometer(),newSensorEvent),
                InitializeSensor(new Win10Pedometer(),newSensorEvent),
            };
            // Four more sensor types are queued only when the major version is 10 and the build is
            // at least 14393; otherwise the array holds the thirteen tasks above.
            if (Environment.OSVersion.Version.Major == 10 && Environment.OSVersion.Version.Build >= 14393)
            {
                tasksList.Add(InitializeSensor(new Win10LinearAccelerometer(), newSensorEvent));
                tasksList.Add(InitializeSensor(new Win10Gravity(), newSensorEvent));
                tasksList.Add(InitializeSensor(new Win10RelativeOrientation(), newSensorEvent));
                tasksList.Add(InitializeSensor(new Win10GeomagneticOrientation(), newSensorEvent));
            }

            return tasksList.ToArray();
        }

        public override PropertyViewModel GetCorrespondingReadWriteProperty(ReadWriteSensorProperty propertyType,
            object property, GeneralSensor generalSensor, Exception ex = null)
        {
            switch (propertyType)
            {
                case ReadWriteSensorProperty.DisplayOrientations:

                    // The value arrives as a string naming an enum member; a property that is not
                    // a string becomes null through the as cast.
                    return new EnumPropertyViewModel(propertyType,
                               property as string,
                               typeof (DisplayOrientations),
                               this,
                               generalSensor,
                               ex);
                case ReadWriteSensorProperty.SensorReportInterval:
                    // A null property shows as 0; the unboxing cast needs a boxed uint, so a boxed
                    // value of any other type throws InvalidCastException here.
                    return new UintPropertyViewModel(propertyType,
                               (uint?) property ?? 0,
                               this,
                               generalSensor,
                               ex);
                case ReadWriteSensorProperty.ReportLatency:
                    return new UintPropertyViewModel(propertyType, (uint?) property ?? 0, this, generalSensor, ex);
                case ReadWriteSensorProperty.ActivitySensorSubscribedActivities:
                    return new EnumPropertyViewModel(propertyType, property as string,
                        typeof (SensorReadingType), this, generalSensor, ex);
                default:
                    // Unlisted property types do not throw; they yield a read-only "Unknown" view
                    // model that carries an ArgumentOutOfRangeException.
                    return new ReadOnlyPropertyViewModel("Unknown", null, new ArgumentOutOfRangeException("propertyType"
                        , propertyType, null)); 
            }
        }

        /// <summary>
        /// Joins one interface-class clause per custom sensor with OR and adds an enabled-interface
        /// condition, giving the shape ((A OR B) AND enabled) OR (proximity selector).
        /// </summary>
        private static string CreateCustomSensorSelectorString()
        {
            var result = "";

            foreach (var customSensorClass in CustomSensorXMLParser.SensorDefinitions.CustomSensors.CustomSensorsArray)
            {
                if (customSensorClass.SensorID == null) continue;
                // Drops the first two characters of the ID and left-pads the rest with zeros to
                // eight characters, so "xy12AB" becomes "12AB" and then "000012AB", forming the
                // first group of the GUID.
                var guid = customSensorClass.SensorID.Remove(0, 2); 
                while (guid.Length < 8) guid = "0" + guid;
                if (result.IsNullOrEmpty())
                {
                    // The first clause opens two parentheses: one is closed after the loop and the
                    // other after the enabled condition.
                    result = "((";
                }
                else
                {
                    result += " OR ";
                }
                result += "System.Devices.InterfaceClassGuid: = \"{" + guid + "-766d-4333-8262-27e82dd158b1}\"";
            }
            // With no custom sensor ID the watcher looks for proximity sensors alone.
            if (result.IsNullOrEmpty())
            {
                return Windows.Devices.Sensors.ProximitySensor.GetDeviceSelector();
            }
            result += ")";
            result +=
                " AND System.Devices.InterfaceEnabled:=System.StructuredQueryType.Boolean#True) OR (" +
                Windows.Devices.Sensors.ProximitySensor.GetDeviceSelector()
                + ")";
            return result;
        }

        /// <summary>
        /// Blocks a thread-pool thread on the event until EnumerationCompleted fires, then stops
        /// the watcher and removes both handlers, so devices that appear later are not reported.
        /// </summary>
        private async Task InitCustomSensor()
        {
            try
            {
                var sensorSelectorString = CreateCustomSensorSelectorString(); 
                _watcher = DeviceInformation.CreateWatcher(sensorSelectorString);
                _watcher.Added += OnNewAsyncSensorAdded;
                // The using declaration disposes the event when the method returns, after the
                // handlers have been detached.
                using var e = new AutoResetEvent(false);
                TypedEventHandler<DeviceWatcher, object> enumerationCompleted =
                    delegate { e.Set(); };
                _watcher.EnumerationCompleted += enumerationCompleted;
                _watcher.Start();
                await Task.Run(() => e.WaitOne()).ConfigureAwait(false);
                _watcher.Stop();
                _watcher.EnumerationCompleted -= enumerationCompleted;
                _watcher.Added -= OnNewAsyncSensorAdded;
            }
            catch (Exception ex)
            {
                // Any failure, including one while building the selector, is reported through the
                // callback as a SensorInitializationException rather than rethrown.
                _newSensorEvent(new GeneralSensorAsyncInitResult(
                    new SensorInitializationException(null,
                        "Error during initialization custom sensors: " + ex.Message, ex)));
            }
        }

        /// <summary>
        /// Called by the watcher for each device that matches the selector during enumeration.
        /// </summary>
        private void OnNewAsyncSensorAdded(DeviceWatcher watcher, DeviceInformation customSensorDevice)
        {
            ProximitySensor proximitySensor = null;
            // An exception from FromId is swallowed, so any device that cannot be opened as a
            // proximity sensor takes the custom-sensor path.
            try
            {
                proximitySensor = Windows.Devices.Sensors.ProximitySensor.FromId(customSensorDevice.Id);
            }
            catch {}
            WinRTSensor sensor;
            if (proximitySensor != null)
            {
                var sensorData = new Win10ProximitySensor();
                sensorData.InitDefault(proximitySensor, NewSensorDataHandler);
                sensor = sensorData;
            }
            else
            {
                var sensorData = new Win10CustomSensor();
                // A custom sensor whose InitDefault fails is logged and never reported.
                if (!sensorData.InitDefault(10000, customSensorDevice, NewSensorDataHandler))
                {
                    Logger.Error($"Failed to initialize sensor {customSensorDevice.Name}");
                    return;
                }
                sensor = sensorData;
            }
            // The ID is assigned before the GeneralSensor is built, so both halves of the reported
            // pair share it.
            sensor.SensorId = GetNewSensorId(sensor);
            var deviceSensor =
                new GeneralSensor(sensor.SensorType, sensor.SensorId)
                {
                    FriendlyName =
                        customSensorDevice.Name.IsNullOrEmpty() ? "Unknown sensor" :
                            customSensorDevice.Name
                };
            var win10CustomSensor = sensor as Win10CustomSensor;
            // The exact-type check keeps subclasses of Win10CustomSensor from receiving the
            // description.
            if (win10CustomSensor != null && sensor.GetType() == typeof(Win10CustomSensor))
                deviceSensor.Description = win10CustomSensor.GetDescriptionProperty();
            _newSensorEvent?.Invoke(new GeneralSensorAsyncInitResult(
                new KeyValuePair<GeneralSensor, WinRTSensor>(deviceSensor, sensor)));
        }
    }
}
