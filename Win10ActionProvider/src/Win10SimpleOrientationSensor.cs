/*
 * Opens the default WinRT simple orientation sensor and reports its state as text records, either
 * polled or pushed by OrientationChanged events. InitDefault must complete first: it stores the
 * data handler and the sensor, and every member except SensorType relies on that sensor.
 * ReadingTransform is the one read-write property; GetAllProperties, GetProperty and SetProperty
 * all handle it as the name of a DisplayOrientations value. Poll and the event handler both build
 * records in GetSensorRecord, so the two paths produce the same shape.
 */
using ISHAutomation.CommonResources;
using SensorViewer.Common.Enums;
using SensorViewer.Common.PropertiesViewModels;
using SensorViewer.Common.Utils;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using WinRTActionProvider;
using WinRTActionProvider.Abstract;
using Windows.Devices.Sensors;
using Windows.Graphics.Display;

namespace ActionManager.Win10ActionProvider.Sensors
{
    /// <summary>
    /// Wraps the default simple orientation sensor. Its reading is the orientation's name, and
    /// ReadingTransform is its only writable property.
    /// </summary>
    public class Win10SimpleOrientationSensor : WinRTSensor
    {
        private const SensorType SENSOR_TYPE = SensorType.SimpleOrientationSensor;

        private SimpleOrientationSensor _sensor;
        private NewSensorDataReceived _dataReceived;
        /// <summary>
        /// A single field, carried in DataString, because the reading is the name of an enum value
        /// and there is no numeric data.
        /// </summary>
        private readonly Metadata _metadata = new Metadata(SENSOR_TYPE.ToString(), new[] { "Orientation" });

        public override async Task InitDefault(uint timeout, NewSensorDataReceived newSensorDataHandler)
        {
            _dataReceived = newSensorDataHandler;
            // GetDefault runs on a pool thread and does not resume on the caller's context. Its
            // null result, when the system has no such sensor, becomes SensorMissingFromSystem.
            // The handler was stored before this point, so it stays set even after that throw.
            _sensor = await Task.Run(() => SimpleOrientationSensor.GetDefault()).ConfigureAwait(false);
            if (_sensor == null)
            {
                throw new WinRTApiException(WinRTFailureReason.SensorMissingFromSystem, SensorInitFailedError());
            }
        }

        public override SensorType SensorType => SENSOR_TYPE;

        public override IEnumerable<PropertyViewModel> GetAllProperties(WinRTSensorDataProvider api, GeneralSensor generalSensor)
        {
            if (_sensor == null)
            {
                throw new NotSupportedException();
            }
            return new List<PropertyViewModel>
            {
                GetSafelyReadOnlyProperty(ReadOnlySensorProperty.DeviceId, () => _sensor.DeviceId),
                GetSafelyReadWriteProperty(ReadWriteSensorProperty.ReadingTransform, () => _sensor.ReadingTransform.ToString(), api, generalSensor),
            };
        }

        public override object GetProperty(ReadWriteSensorProperty property)
        {
            if (_sensor == null)
            {
                throw new NotSupportedException();
            }
            switch (property)
            {
                case ReadWriteSensorProperty.ReadingTransform:
                    // Returns the name, not the enum value, matching the string that SetProperty
                    // expects.
                    return _sensor.ReadingTransform.ToString();
                default:
                    throw new WinRTApiException(WinRTFailureReason.PropertyNotExists, PropertyNotExistsErrorMessage(property.ToString()));
            }
        }

        public override void SetProperty(ReadWriteSensorProperty property, object value)
        {
            if (_sensor == null)
            {
                throw new NotSupportedException();
            }
            try
            {
                switch (property)
                {
                    case ReadWriteSensorProperty.ReadingTransform:
                        // The value must be a string, and case is ignored, so "portrait" sets
                        // Portrait. A non-string value fails the cast and an unknown name fails
                        // the parse, and both become InvalidPropertyValue below.
                        _sensor.ReadingTransform = (DisplayOrientations)Enum.Parse(typeof(DisplayOrientations), (string)value, true);
                        break;
                    default:
                        // Any other property is refused as an invalid value here, whereas
                        // GetProperty reports it as PropertyNotExists.
                        throw new WinRTApiException(WinRTFailureReason.InvalidPropertyValue, InvalidPropertyValueErrorMessage(property, value));
                }
            }
            catch (WinRTApiException)
            {
                // Rethrowing keeps the reason and message already chosen, so the general catch
                // below does not wrap the exception a second time.
                throw;
            }
            catch (Exception e)
            {
                // Other failures, such as the cast or parse exceptions, are wrapped with the
                // original kept as the inner exception.
                throw new WinRTApiException(WinRTFailureReason.InvalidPropertyValue, InvalidPropertyValueErrorMessage(property, value), e);
            }
        }

        protected override SensorRecord Poll(uint timeout)
        {
            if (_sensor == null)
            {
                throw new NotSupportedException();
            }
            // GetCurrentOrientation returns no time, so the polled record is stamped with the
            // host's current time.
            return GetSensorRecord(_sensor.GetCurrentOrientation(), DateTimeOffset.Now);
        }

        public override bool StartEvent()
        {
            _sensor.OrientationChanged += OrientationChanged;
            return true;
        }

        public override bool StopEvent()
        {
            _sensor.OrientationChanged -= OrientationChanged;
            return true;
        }

        protected override void Clear()
        {
            _dataReceived = null;
        }

        private void OrientationChanged(SimpleOrientationSensor sender, SimpleOrientationSensorOrientationChangedEventArgs e)
        {
            // The event carries its own timestamp, which is used in place of the host time.
            _dataReceived?.Invoke(GetSensorRecord(e.Orientation, e.Timestamp), null, SensorEventType.ReadingChanged);
        }

        private SensorRecord GetSensorRecord(SimpleOrientation orientation, DateTimeOffset timestamp)
        {
            // No Data array is set: the orientation name is the only value.
            return new SensorRecord
            {
                DataString = new[] { orientation.ToString() },
                Metadata = new[] { _metadata },
                Sensor = new GeneralSensor(SensorType, SensorId) { Description = SensorType.ToString() },
                TimeStamp = timestamp.LocalDateTime,
                SystemTimeStamp = SensorViewerCommonUtils.GetHighPrecisionLocalTime()
            };
        }
    }
}
