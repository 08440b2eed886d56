/*
 * Wraps the platform barometer so the viewer can read station pressure by polling or through
 * change events, and can inspect or adjust the report interval. InitDefault must run first,
 * because it acquires the sensor and stores the callback that events feed. Polls and events both
 * pass through one record builder that emits a single hectopascal value. Property methods throw
 * NotSupportedException before initialization. Poll, StartEvent and StopEvent use the sensor
 * without a null check.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using ISHAutomation.CommonResources;
using SensorViewer.Common.Enums;
using SensorViewer.Common.PropertiesViewModels;
using SensorViewer.Common.Utils;
using WinRTActionProvider;
using WinRTActionProvider.Abstract;
using Windows.Devices.Sensors;

namespace ActionManager.Win10ActionProvider.Sensors
{
    /// <summary>
    /// WinRT sensor - Win10 Barometer
    /// </summary>
    public class Win10Barometer : WinRTSensor
    {
        private const SensorType SENSOR_TYPE = SensorType.Barometer;

        private Barometer _sensor;
        private readonly Metadata _metadata;

        /// <summary>
        /// _dataReceived is parameter to hold the event handler
        /// </summary>
        private NewSensorDataReceived _dataReceived;

        /// <summary>
        /// The handler is stored before the sensor lookup, so it is kept even when that lookup
        /// fails and this method throws.
        /// </summary>
        public override async Task InitDefault(uint timeout, NewSensorDataReceived newSensorDataHandler)
        {
            _dataReceived = newSensorDataHandler;
            // GetDefault runs on a pool thread, and ConfigureAwait(false) means the rest of the
            // method may continue on a thread other than the caller's.
            _sensor = await Task.Run(() => Barometer.GetDefault()).ConfigureAwait(false);
            // A null result means no barometer is available, which is reported as
            // DefaultInitFailed instead of leaving a null sensor behind.
            if (_sensor == null)
                throw new WinRTApiException(WinRTFailureReason.DefaultInitFailed, SensorInitFailedError());
        }

        public override SensorType SensorType
        {
            get { return SENSOR_TYPE; }
        }
        public override System.Collections.Generic.IEnumerable<PropertyViewModel> GetAllProperties(WinRTSensorDataProvider api, GeneralSensor generalSensor)
        {
            if (_sensor == null)
                throw new System.NotSupportedException();

            return new System.Collections.Generic.List<PropertyViewModel>
                {

                    GetSafelyReadOnlyProperty(ReadOnlySensorProperty.DeviceId, () => _sensor.DeviceId),
                    GetSafelyReadOnlyProperty(ReadOnlySensorProperty.MinimumReportInterval, () => _sensor.MinimumReportInterval.ToString(CultureInfo.InvariantCulture)),
                    GetSafelyReadWriteProperty(ReadWriteSensorProperty.ReportInterval, () => _sensor.ReportInterval, api, generalSensor),
                };
        }

        public override object GetProperty(ReadWriteSensorProperty property)
        {
            if (_sensor == null)
                throw new NotSupportedException();

            switch (property)
            {
                case ReadWriteSensorProperty.ReportInterval:
                    return _sensor.ReportInterval;

                default:
                    throw new WinRTApiException(WinRTFailureReason.PropertyDoestNotExist, PropertyNotExistsErrorMessage(property.ToString()));
            }
        }

        public override void SetProperty(ReadWriteSensorProperty property, object value)
        {
            if (_sensor == null)
                throw new NotSupportedException();

            try
            {
                uint interval;

                switch (property)
                {
                    case ReadWriteSensorProperty.ReportInterval:
                        // The value must be a boxed uint, so a boxed int fails this unboxing cast
                        // and is wrapped below as InvalidOperation.
                        interval = (uint)value;
                        // If the minimum is 16 ms, a request of 10 is refused and 16 is applied.
                        if (interval < _sensor.MinimumReportInterval)
                            throw new Exception();
                        _sensor.ReportInterval = interval;
                        break;

                    default:
                        throw new WinRTApiException(WinRTFailureReason.InvalidOperation, InvalidPropertyValueErrorMessage(property, value));
                }
            }
            catch (WinRTApiException)
            {
                // Errors already raised as WinRTApiException keep their reason and are not wrapped
                // a second time.
                throw;
            }
            catch (Exception e)
            {
                // If parsing of the value failed, or the value was not positive
                throw new WinRTApiException(WinRTFailureReason.InvalidOperation, InvalidPropertyValueErrorMessage(property, value), e);
            }
        }

        protected override ISHAutomation.CommonResources.SensorRecord Poll(uint timeout)
        {
            var reading = _sensor.GetCurrentReading();

            // A missing current reading is reported as a timeout failure.
            if (reading == null)
                throw new WinRTApiException(WinRTFailureReason.TimeOut, GetReadingNullError());

            return GetSensorRecord(reading);
        }

        public override bool StartEvent()
        {
            // Each call adds another subscription, so calling it twice without StopEvent delivers
            // every reading twice.
            _sensor.ReadingChanged += ReadingChanged;
            return true;
        }

        public override bool StopEvent()
        {
            _sensor.ReadingChanged -= ReadingChanged;
            return true;
        }

        /// <summary>
        /// Clears cached data that should not be used if returning to non-connected state.
        /// 
        /// <para>Every device should overwrite the function to free all non needed data</para>
        /// </summary>
        protected override void Clear()
        {
            // Only the callback is dropped, and any event subscription stays attached. Later
            // readings still arrive, but the null-conditional call in ReadingChanged discards
            // them.
            _dataReceived = null;
        }

        private void ReadingChanged(object sender, BarometerReadingChangedEventArgs e)
        {
            // The second argument is passed as null. Each change becomes one DataUpdated
            // notification, built by the same method that Poll uses.
            _dataReceived?.Invoke(GetSensorRecord(e.Reading), null, SensorEventType.DataUpdated);
        }

        private SensorRecord GetSensorRecord(BarometerReading reading)
        {
            // TimeStamp is the sensor's own time for the reading, converted to local time.
            // SystemTimeStamp is the local clock at the moment this record is built, so the two
            // can differ by the delivery delay.
            return new SensorRecord
            {
                Data = new[]
                       {
                           reading.StationPressureInHectopascals
                       },
                Metadata = new[] { _metadata },
                Sensor =
                    new GeneralSensor(SensorType, SensorId)
                    {
                        Description = SensorType.Barometer.ToString()
                    },
                TimeStamp = reading.Timestamp.LocalDateTime,
                SystemTimeStamp = SensorViewerCommonUtils.GetHighPrecisionLocalTime()
            };
        }

        public Win10Barometer()
        {
            // The single field name and unit match the single pressure value placed in Data.
            _metadata = new Metadata(SensorType.Barometer.ToString(), new[] { "StationPressure" })
            {
                DataFieldUnits = new[]
                                 {
                                    "hectopascal"
                                 },
            };
        }
    }
}
