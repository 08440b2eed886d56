/*
 * Connects the Windows activity sensor to the sensor viewer. InitDefault looks up the default
 * ActivitySensor within a timeout, stores the data callback and subscribes the sensor to eight
 * activity types. Readings arrive in two ways: Poll starts an async read, and the ReadingChanged
 * event fires once StartEvent has attached the handler. Both paths turn the reading into a
 * SensorRecord holding the activity and confidence as strings, then hand it to the stored
 * callback. Poll, StartEvent and StopEvent use _sensor without a null check, so InitDefault must
 * complete first.
 */
using ISHAutomation.CommonResources;
using SensorViewer.Common.Enums;
using SensorViewer.Common.PropertiesViewModels;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using WinRTActionProvider;
using WinRTActionProvider.Abstract;
using Windows.Devices.Sensors;

namespace ActionManager.Win10ActionProvider.Sensors
{
    /// <summary>
    /// Activity sensor view model.
    /// </summary>
    public class Win10ActivitySensor : WinRTSensor
    {
        /// <summary>
        /// Used as the metadata name, as the sensor type of each record and as its description
        /// text.
        /// </summary>
        private const SensorType SENSOR_TYPE = SensorType.ActivitySensor;

        /// <summary>
        /// To indicate No value.
        /// For example for activity sensor subscribed type of no subscribed activities.
        /// </summary>
        private const string NONE = "None";

        /// <summary>
        /// Null until InitDefault finds a sensor; GetAllProperties checks for that and throws
        /// NotSupportedException.
        /// </summary>
        private ActivitySensor           _sensor;
        /// <summary>
        /// Set by InitDefault and cleared by Clear; every delivery uses a null-conditional invoke,
        /// so readings that arrive after Clear are dropped.
        /// </summary>
        private NewSensorDataReceived    _dataReceived;

        /// <summary>
        /// Field names are in the same order as DataString in GetSensorRecord: activity first,
        /// confidence second. One instance is shared by every record.
        /// </summary>
        private readonly Metadata _metadata = new Metadata(
                SENSOR_TYPE.ToString(),
                new[] {"Activity", "Confidence"}
            );

        /// <inheritdoc cref="WinRTSensor.InitDefault"/>
        /// <exception cref="WinRTApiException">
        /// <see cref="WinRTFailureReason.SensorInitFailed"/> is could not init the sensor.
        /// </exception>
        public override async Task InitDefault(uint timeout, NewSensorDataReceived newSensorDataHandler)
        {
            // The callback is stored before the lookup, so it stays set even when the lookup fails
            // and InitDefault throws.
            _dataReceived = newSensorDataHandler;
            // A null result from the lookup is treated as failure and turned into SensorInitFailed
            // below.
            _sensor       = await GetSensorWithTimeout(ActivitySensor.GetDefaultAsync(), timeout).ConfigureAwait(false);
            if (_sensor == null)
            {
                throw new WinRTApiException(WinRTFailureReason.SensorInitFailed, SensorInitFailedError());
            }
            // These eight types become SubscribedActivities, which GetAllProperties later lists.
            _sensor.SubscribedActivities.Add(ActivityType.Walking);
            _sensor.SubscribedActivities.Add(ActivityType.Idle);
            _sensor.SubscribedActivities.Add(ActivityType.Running);
            _sensor.SubscribedActivities.Add(ActivityType.InVehicle);
            _sensor.SubscribedActivities.Add(ActivityType.Biking);
            _sensor.SubscribedActivities.Add(ActivityType.Fidgeting);
            _sensor.SubscribedActivities.Add(ActivityType.Stationary);
            _sensor.SubscribedActivities.Add(ActivityType.Unknown);
        }

        public override SensorType SensorType => SENSOR_TYPE;

        /// <summary>
        /// The lists are read once here; each value lambda joins its entries with newlines or shows
        /// NONE when the list is empty. With the subscriptions made in InitDefault, the subscribed
        /// value is eight enum names, starting "Walking\nIdle\nRunning".
        /// </summary>
        public override IEnumerable<PropertyViewModel> GetAllProperties(WinRTSensorDataProvider api, GeneralSensor general)
        {
            if (_sensor == null)
            {
                throw new NotSupportedException();
            }

            var supported = _sensor.SupportedActivities;
            var subscribed = _sensor.SubscribedActivities;

            return new List<PropertyViewModel>
            {
                GetSafelyReadOnlyProperty(ReadOnlySensorProperty.Id, () => _sensor.DeviceId),    // Device ID.
                // Mininum report interval.
                GetSafelyReadOnlyProperty(ReadOnlySensorProperty.MinimumReportInterval, () => _sensor.MinimumReportInterval.ToString(CultureInfo.InvariantCulture)),
                // Power in mW.
                GetSafelyReadOnlyProperty(ReadOnlySensorProperty.HardwarePower, () => _sensor.PowerInMilliwatts.ToString(CultureInfo.InvariantCulture)),
                // Supported activities.
                GetSafelyReadOnlyProperty(ReadOnlySensorProperty.SupportedActivities, () =>supported.Count == 0 ? NONE : string.Join("\n", supported)),
                // Subscribed activities.
                GetSafelyReadOnlyProperty(ReadOnlySensorProperty.SubscribedActivities, () => subscribed.Count == 0 ? NONE : string.Join("\n", subscribed)),
            };
        }

        public override object GetProperty(ReadWriteSensorProperty property)
        {
            // No read-write property exists for this sensor, so every request fails with
            // PropertyNotExists.
            throw new WinRTApiException(WinRTFailureReason.PropertyNotExists, PropertyNotExistsErrorMessage(property.ToString()));
        }

        public override void SetProperty(ReadWriteSensorProperty property, object value)
        {
            // Writes are refused the same way as reads, whatever the value.
            throw new WinRTApiException(WinRTFailureReason.PropertyNotExists, PropertyNotExistsErrorMessage(property.ToString()));
        }

        /// <summary>
        /// Returns null at once. The reading reaches the caller later through _dataReceived when
        /// the async read completes, so callers must not treat null as a missing reading. A read
        /// that fails or is cancelled, or that ends after Clear, hands on nothing.
        /// </summary>
        protected override SensorRecord Poll(uint timeout)
        {
            _sensor.GetCurrentReadingAsync().Completed += (info, status) =>
                                                          {
                                                              // Only a completed read is delivered; an error or
                                                              // cancelled status drops the result.
                                                              if (status == Windows.Foundation.AsyncStatus.Completed)
                                                                  _dataReceived?.Invoke(GetSensorRecord(info.GetResults()), null, SensorEventType.None);
                                                          };
            return null;
        }

        public override bool StartEvent()
        {
            // Readings from this event go through the same GetSensorRecord and callback as the
            // Poll path. The method returns true whatever happens.
            _sensor.ReadingChanged += ReadingChanged;
            return true;
        }

        public override bool StopEvent()
        {
            _sensor.ReadingChanged -= ReadingChanged;
            return true;
        }

        /// <summary>
        /// Only the callback is cleared; the event handler stays attached but delivers nothing
        /// after this.
        /// </summary>
        protected override void Clear()
        {
            _dataReceived         = null;
        }

        private void ReadingChanged(object sender, ActivitySensorReadingChangedEventArgs e)
        {
            _dataReceived?.Invoke(GetSensorRecord(e.Reading), null, SensorEventType.None);
        }

        /// <summary>
        /// A null reading still produces a record, but only its Sensor is set, with FriendlyName
        /// also filled. Data, metadata and both timestamps stay unset.
        /// </summary>
        private SensorRecord GetSensorRecord(ActivitySensorReading reading)
        {
            if (reading == null)
            {
                return new SensorRecord
                {
                    Sensor = new GeneralSensor(SENSOR_TYPE, SensorId)
                    {
                        Description = SENSOR_TYPE.ToString(),
                        FriendlyName = SENSOR_TYPE.ToString()
                    }
                };
            }

            // Both values are stored as their enum names, for example "Walking" and "High",
            // because the record uses DataString rather than numeric Data.
            var activity = reading.Activity;
            var confidence = reading.Confidence;
            return new SensorRecord
            {
                DataString   = new[] { activity.ToString(), confidence.ToString() },
                Metadata     = new[] { _metadata },
                Sensor       = new GeneralSensor(SENSOR_TYPE, SensorId){Description = SENSOR_TYPE.ToString()},
                TimeStamp    = reading.Timestamp.LocalDateTime,
                SystemTimeStamp = SensorViewer.Common.Utils.SensorViewerCommonUtils.GetHighPrecisionLocalTime()
            };
        }
    }
}
