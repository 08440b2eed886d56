/*
 * Connects the Windows altimeter to the sensor viewer. The constructor builds metadata with one
 * altitude field measured in meters. InitDefault fetches the default Altimeter on a thread-pool
 * task and stores the data callback. Readings come either from Poll, which reads synchronously and
 * returns the record, or from the ReadingChanged event after StartEvent; both build a SensorRecord
 * holding the altitude change. ReportInterval is the only read-write property, and SetProperty
 * checks new values against MinimumReportInterval.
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
    /// Altimeter sensor view model.
    /// </summary>
    public class Win10Altimeter : WinRTSensor
    {
        private const SensorType SENSOR_TYPE = SensorType.Altimeter;

        private Altimeter     _sensor;
        /// <summary>
        /// Built once in the constructor and shared by every record this instance produces.
        /// </summary>
        private readonly Metadata    _metadata;

        private NewSensorDataReceived _dataReceived;

        /// <inheritdoc cref="WinRTSensor.InitDefault"/>
        public override async Task InitDefault(uint timeout, NewSensorDataReceived newSensorDataHandler)
        {
            _dataReceived = newSensorDataHandler;
            // Task.Run keeps the synchronous GetDefault call off the caller's thread; a null
            // result is treated as failure.
            _sensor       = await Task.Run(() => Altimeter.GetDefault()).ConfigureAwait(false);
            if (_sensor == null)
            {
                throw new WinRTApiException(WinRTFailureReason.SensorInitFailed, SensorInitFailedError());
            }
        }

        public Win10Altimeter()
        {
            // The single field lines up with the one-element Data array built in GetSensorRecord.
            var metadata = new Metadata(SENSOR_TYPE.ToString(), new[] { "Altitude" });
            metadata.DataFieldUnits = new[] { "meters" };
            _metadata = metadata;
        }

        public override SensorType SensorType => SENSOR_TYPE;

        /// <summary>
        /// ReportInterval is passed with api and generalSensor so the viewer can edit it; the other
        /// two entries are display only.
        /// </summary>
        public override IEnumerable<PropertyViewModel> GetAllProperties(WinRTSensorDataProvider api, GeneralSensor generalSensor)
        {
            if (_sensor == null)
            {
                throw new NotSupportedException();
            }
            return new List<PropertyViewModel>
            {
                GetSafelyReadOnlyProperty(ReadOnlySensorProperty.Id, () => _sensor.DeviceId),    // Device ID.
                // Mininum report interval.
                GetSafelyReadOnlyProperty(ReadOnlySensorProperty.MinimumReportInterval, () => _sensor.MinimumReportInterval.ToString(CultureInfo.InvariantCulture)),
                GetSafelyReadWriteProperty(ReadWriteSensorProperty.ReportInterval, () => _sensor.ReportInterval, api, generalSensor),    // Report interval.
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
                case ReadWriteSensorProperty.ReportInterval:
                    // Returns the interval as a boxed uint, which is the type SetProperty expects
                    // back.
                    return _sensor.ReportInterval;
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
                    case ReadWriteSensorProperty.ReportInterval:
                        // The value must be a boxed uint; any other type, even a boxed int, throws
                        // InvalidCastException, which the general catch below wraps.
                        var newInterval = (uint)value;
                        // For example, if MinimumReportInterval is 16 and the value is 10u, this
                        // check throws, and the caller receives InvalidPropertyValue.
                        if (newInterval < _sensor.MinimumReportInterval)
                        {
                            // A plain exception, thrown only so the general catch below wraps it.
                            throw new Exception();
                        }
                        _sensor.ReportInterval = newInterval;
                        break;
                    default:
                        // Any other property is rejected as an invalid value, not as a missing
                        // property.
                        throw new WinRTApiException(WinRTFailureReason.InvalidPropertyValue, InvalidPropertyValueErrorMessage(property, value));
                }
            }
            catch (WinRTApiException)
            {
                // Exceptions that are already WinRTApiException pass through unchanged, so they
                // are not wrapped twice.
                throw;
            }
            catch (Exception e)
            {
                // Cast, range and setter failures become InvalidPropertyValue, and the original
                // exception is kept as the inner exception.
                throw new WinRTApiException(WinRTFailureReason.InvalidPropertyValue, InvalidPropertyValueErrorMessage(property, value), e);
            }
        }

        protected override SensorRecord Poll(uint timeout)
        {
            // Poll returns the record directly, so a null reading is raised as an error rather
            // than returned.
            var reading = _sensor.GetCurrentReading();
            if (reading == null)
                throw new WinRTApiException(WinRTFailureReason.GetReadingNullError, GetReadingNullError());
            return GetSensorRecord(reading);
        }

        public override bool StartEvent()
        {
            _sensor.ReadingChanged += ReadingChanged;
            return true;
        }

        public override bool StopEvent()
        {
            _sensor.ReadingChanged -= ReadingChanged;
            return true;
        }

        protected override void Clear()
        {
            // Only the callback is cleared; a handler still attached to ReadingChanged delivers
            // nothing after this.
            _dataReceived         = null;
        }

        private void ReadingChanged(object sender, AltimeterReadingChangedEventArgs e)
        {
            _dataReceived?.Invoke(GetSensorRecord(e.Reading), null, SensorEventType.None);
        }

        /// <summary>
        /// Expects a non-null reading: Poll checks for null before calling, while the event path
        /// passes e.Reading straight through.
        /// </summary>
        private SensorRecord GetSensorRecord(AltimeterReading reading)
        {
            return new SensorRecord
            {
                Data              = new[] { reading.AltitudeChangeInMeters },
                Metadata          = new[] { _metadata },
                Sensor            = new GeneralSensor(SENSOR_TYPE, SensorId)
                {
                    Description = SENSOR_TYPE.ToString()
                },
                TimeStamp         = reading.Timestamp.LocalDateTime,
                SystemTimeStamp   = SensorViewer.Common.Utils.SensorViewerCommonUtils.GetHighPrecisionLocalTime()
            };
        }
    }
}
