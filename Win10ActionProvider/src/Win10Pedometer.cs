/*
 * Exposes the device's default WinRT pedometer as a WinRTSensor. InitDefault stores the data
 * callback and waits, bounded by the timeout, for the asynchronous sensor lookup. Polling returns
 * every current reading together as an AggregateSensorRecord. ReadingChanged events deliver one
 * SensorRecord per change. Both paths use GetSensorRecord, which turns step counts and durations
 * into numeric data and the step kind into text. Clear drops the callback, so later events are
 * ignored.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using SensorViewer.Common.Enums;
using Windows.Devices.Sensors;
using WinRTActionProvider.Abstract;
using System.Linq;
using SensorViewer.Common.PropertiesViewModels;
using WinRTActionProvider;
using ISHAutomation.CommonResources;
using SensorViewer.Common.Utils;

namespace ActionManager.Win10ActionProvider.Sensors
{
    public class Win10Pedometer : WinRTSensor
    {
        private const SensorType SENSOR_TYPE = SensorType.Pedometer;
        private Pedometer _sensor;
        /// <summary>
        /// The first two names describe the numeric Data entries, and StepKind describes the
        /// DataString entry.
        /// </summary>
        private readonly Metadata _metadata =
            new Metadata(SENSOR_TYPE.ToString(),
                new[] { "CumulativeSteps", "CumulativeStepsDuration", "StepKind" });

        private NewSensorDataReceived _dataReceived;

        public override async Task InitDefault(uint timeout, NewSensorDataReceived newSensorDataHandler)
        {
            _dataReceived = newSensorDataHandler;
            // The asynchronous lookup goes to GetSensorWithTimeout together with the timeout; a
            // null result is treated as a failed initialisation.
            _sensor = await GetSensorWithTimeout(Pedometer.GetDefaultAsync(), timeout).ConfigureAwait(false);
            if (_sensor == null)
            {
                throw new WinRTApiException(WinRTFailureReason.SensorNotFoundOrInit, SensorInitFailedError());
            }
        }

        public override SensorType SensorType { get { return SENSOR_TYPE; } }

        /// <summary>
        /// Polling is always reported as available for this sensor.
        /// </summary>
        public override bool IsPollingEnable
        {
            get
            {
                return true;
            }
        }

        public override IEnumerable<PropertyViewModel> GetAllProperties(WinRTSensorDataProvider api, GeneralSensor generalSensor)
        {
            if (_sensor == null)
            {
                throw new NotSupportedException();
            }

            var properties = new List<PropertyViewModel>()
            {
                GetSafelyReadOnlyProperty(ReadOnlySensorProperty.DeviceId, () => _sensor.DeviceId),
                GetSafelyReadOnlyProperty(ReadOnlySensorProperty.PowerInMilliwatts, () => _sensor.PowerInMilliwatts.ToString(global::System.Globalization.CultureInfo.InvariantCulture)),
                GetSafelyReadOnlyProperty(ReadOnlySensorProperty.MinimumReportInterval, () => _sensor.MinimumReportInterval.ToString(global::System.Globalization.CultureInfo.InvariantCulture)),
                GetSafelyReadWriteProperty(ReadWriteSensorProperty.ReportInterval, () => _sensor.ReportInterval, api, generalSensor),
            };
            return properties;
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
                    return _sensor.ReportInterval;
                default:
                    // ReportInterval is the only read/write property here; any other value is
                    // reported as missing.
                    throw new WinRTApiException(WinRTFailureReason.GetPropertyFailed, PropertyNotExistsErrorMessage(property.ToString()));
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
                        var reportInterval = (uint)value;
                        // The value must be a boxed uint no smaller than MinimumReportInterval;
                        // for a minimum of 1000, 500 is rejected and wrapped by the catch below.
                        if (reportInterval < _sensor.MinimumReportInterval)
                        {
                            throw new Exception();
                        }
                        _sensor.ReportInterval = reportInterval;
                        break;
                    default:
                        throw new WinRTApiException(WinRTFailureReason.SetPropertyFailed, InvalidPropertyValueErrorMessage(property, value));
                }
            }
            catch (WinRTApiException)
            {
                // Errors already typed as WinRTApiException are rethrown without another layer of
                // wrapping.
                throw;
            }
            catch (Exception e)
            {
                throw new WinRTApiException(WinRTFailureReason.SetPropertyFailed, InvalidPropertyValueErrorMessage(property, value), e);
            }
        }

        protected override SensorRecord Poll(uint timeout)
        {
            // GetCurrentReadings returns readings keyed by step kind; only the values are used,
            // since each reading carries its own StepKind.
            var readings = _sensor.GetCurrentReadings();
            if (readings == null)
            {
                throw new WinRTApiException(WinRTFailureReason.GetDataFailed, GetReadingNullError());
            }

            // An empty map gets its own failure reason, separate from a null result.
            if (!readings.Any())
            {
                throw new WinRTApiException(WinRTFailureReason.SensorReadingEmpty, GetReadingEmptyError());
            }

            // One clock read is passed to every record, so all readings in a single poll share the
            // same SystemTimeStamp.
            var systemTimeStamp = SensorViewerCommonUtils.GetHighPrecisionLocalTime();
            var aggregatedReadings =
                readings.Select(
                    keyValuePair =>
                        GetSensorRecord(keyValuePair.Value, systemTimeStamp));
            return new AggregateSensorRecord(aggregatedReadings);
        }

        public override bool StartEvent()
        {
            var sensor = _sensor;
            if (sensor == null)
            {
                return false;
            }
            // The field was copied to a local, so the null check and the subscription use the same
            // instance.
            sensor.ReadingChanged += ReadingChanged;
            return true;
        }

        public override bool StopEvent()
        {
            var sensor = _sensor;
            if (sensor == null)
            {
                return false;
            }
            sensor.ReadingChanged -= ReadingChanged;
            return true;
        }

        protected override void Clear()
        {
            _dataReceived = null;
        }

        private void ReadingChanged(Pedometer sender, PedometerReadingChangedEventArgs e)
        {
            // Copying the callback guards against Clear nulling it between the check and the call.
            var dataReceived = _dataReceived;
            if (dataReceived != null)
            {
                dataReceived(GetSensorRecord(e.Reading), null, SensorEventType.ReadingChanged);
            }
        }

        /// <summary>
        /// The duration is converted to milliseconds, so 1200 steps over 10 minutes gives Data
        /// {1200, 600000}. With no timestamp passed, as on the event path, the clock is read at
        /// conversion time.
        /// </summary>
        private SensorRecord GetSensorRecord(PedometerReading reading, DateTime? systemTimeStamp = null)
        {
            return new SensorRecord
            {
                Data = new double[] { reading.CumulativeSteps, reading.CumulativeStepsDuration.TotalMilliseconds },
                DataString = new string[] { reading.StepKind.ToString() },
                Metadata = new[] { _metadata },
                Sensor = new GeneralSensor(SensorType, SensorId) { Description = SensorType.ToString() },
                TimeStamp = reading.Timestamp.LocalDateTime,
                SystemTimeStamp = systemTimeStamp ?? SensorViewerCommonUtils.GetHighPrecisionLocalTime()
            };
        }
    }
}
