/*
 * Exposes the device's default WinRT magnetometer as a WinRTSensor. InitDefault must run first: it
 * stores the data callback and obtains the sensor. After that, properties can be listed, read and
 * written, readings can be polled, and ReadingChanged events can be subscribed. Polled and event
 * readings both pass through GetSensorRecord, which turns a MagnetometerReading into a
 * SensorRecord tagged with the metadata built in the constructor. Before a sensor exists, the
 * property and polling members throw NotSupportedException, while StartEvent and StopEvent return
 * false. Clear drops the callback, so later events deliver nothing.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using SensorViewer.Common.Enums;
using WinRTActionProvider.Abstract;
using Windows.Devices.Sensors;
using Windows.Graphics.Display;
using SensorViewer.Common.PropertiesViewModels;
using ISHAutomation.CommonResources;
using SensorViewer.Common.Utils;
using WinRTActionProvider;

namespace ActionManager.Win10ActionProvider.Sensors
{
    public class Win10Magnetometer : WinRTSensor
    {
        private const SensorType SENSOR_TYPE = SensorType.Magnetometer;
        private Magnetometer _sensor;
        private readonly Metadata _metadata;

        private NewSensorDataReceived _dataReceived;

        public override async Task InitDefault(uint timeout,
            NewSensorDataReceived newSensorDataHandler)
        {
            _dataReceived = newSensorDataHandler;
            // The synchronous GetDefault call runs on the thread pool so the caller is not
            // blocked; a null result means no magnetometer could be obtained.
            _sensor = await Task.Run(() => Magnetometer.GetDefault()).ConfigureAwait(false);
            if (_sensor == null)
            {
                throw new WinRTApiException(WinRTFailureReason.SensorNotFoundOrInit, SensorInitFailedError());
            }
        }

        public override SensorType SensorType { get { return SENSOR_TYPE; } }

        public override IEnumerable<PropertyViewModel> GetAllProperties(WinRTSensorDataProvider api, GeneralSensor generalSensor)
        {
            if (_sensor == null)
            {
                throw new NotSupportedException();
            }

            // Each entry is built through the "Safely" helpers, so one property that fails to read
            // does not stop the rest of the list.
            var properties = new List<PropertyViewModel>()
            {
                GetSafelyReadOnlyProperty(ReadOnlySensorProperty.DeviceId, () => _sensor.DeviceId),
                GetSafelyReadOnlyProperty(ReadOnlySensorProperty.MinimumReportInterval, () => _sensor.MinimumReportInterval.ToString(global::System.Globalization.CultureInfo.InvariantCulture)),
                GetSafelyReadWriteProperty(ReadWriteSensorProperty.ReportInterval, () => _sensor.ReportInterval, api, generalSensor),
                GetSafelyReadWriteProperty(ReadWriteSensorProperty.ReadingTransform, () => _sensor.ReadingTransform.ToString(), api, generalSensor),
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
                case ReadWriteSensorProperty.ReadingTransform:
                    return _sensor.ReadingTransform.ToString();
                case ReadWriteSensorProperty.ReportInterval:
                    return _sensor.ReportInterval;
                default:
                    // ReadingTransform and ReportInterval are the only readable properties here;
                    // any other value is reported as a missing property.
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
                    case ReadWriteSensorProperty.ReadingTransform:
                        // The parse ignores case, so "landscape" gives
                        // DisplayOrientations.Landscape. A non-string value fails the cast, and an
                        // unknown name fails the parse; the outer catch wraps both.
                        DisplayOrientations orientation = (DisplayOrientations)Enum.Parse(typeof(DisplayOrientations), (string)value, true);
                        _sensor.ReadingTransform = orientation;
                        break;
                    case ReadWriteSensorProperty.ReportInterval:
                        // The unbox needs a boxed uint exactly, so a boxed int fails here and is
                        // wrapped. If MinimumReportInterval is 16, then 10 is rejected and 16 is
                        // accepted.
                        var reportInterval = (uint)value;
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
                // Errors that are already WinRTApiException, such as the default branch's, pass
                // through unchanged instead of being wrapped a second time.
                throw;
            }
            catch (Exception e)
            {
                throw new WinRTApiException(WinRTFailureReason.SetPropertyFailed, InvalidPropertyValueErrorMessage(property, value), e);
            }
        }

        protected override SensorRecord Poll(uint timeout)
        {
            if (_sensor == null)
            {
                throw new NotSupportedException();
            }

            // A null current reading is reported as a data failure rather than turned into an
            // empty record.
            var reading = _sensor.GetCurrentReading();
            if (reading == null)
            {
                throw new WinRTApiException(WinRTFailureReason.GetDataFailed, GetReadingNullError());
            }

            return GetSensorRecord(reading);
        }


        public override bool StartEvent()
        {
            // The field is copied once so the null check and the subscription act on the same
            // instance.
            var sensor = _sensor;
            if (sensor == null)
            {
                return false;
            }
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
            // This removes the same method StartEvent attached, which ends event delivery for this
            // instance.
            sensor.ReadingChanged -= ReadingChanged;
            return true;
        }

        protected override void Clear()
        {
            _dataReceived = null;
        }

        private void ReadingChanged(Magnetometer sender, MagnetometerReadingChangedEventArgs e)
        {
            // The callback is copied to a local so that Clear running between the check and the
            // call cannot cause a null invocation.
            var dataReceived = _dataReceived;
            if (dataReceived != null)
            {
                dataReceived(GetSensorRecord(e.Reading), null, SensorEventType.ReadingChanged);
            }
        }

        /// <summary>
        /// Data holds X, Y, Z in microtesla, in the same order as the first three metadata names.
        /// DirectionalAccuracy goes as text in DataString, matching the fourth name. TimeStamp
        /// comes from the sensor, while SystemTimeStamp is read from the local clock at conversion
        /// time.
        /// </summary>
        private SensorRecord GetSensorRecord(MagnetometerReading reading)
        {
            var directionalAccuracy = reading.DirectionalAccuracy;
            var mX = reading.MagneticFieldX;
            var mY = reading.MagneticFieldY;
            var mZ = reading.MagneticFieldZ;
            
            return new SensorRecord
            {
                Data = new double[]
                {
                    mX,
                    mY,
                    mZ
                },
                DataString = new[] { directionalAccuracy.ToString() },
                Metadata = new[] { _metadata },
                Sensor = new GeneralSensor(SensorType, SensorId) { Description = SensorType.ToString() },
                TimeStamp = reading.Timestamp.LocalDateTime,
                SystemTimeStamp = SensorViewerCommonUtils.GetHighPrecisionLocalTime()
            };
        }

        public Win10Magnetometer()
        {
            // The constructor builds the metadata once and shares it with every record; units are
            // given only for the three numeric fields.
            _metadata = new Metadata(SensorType.ToString(),
                new[] {
                    "MagneticFieldX", "MagneticFieldY", "MagneticFieldZ", "DirectionalAccuracy" })
            {
                DataFieldUnits = new[] { "microTesla", "microTesla", "microTesla" },
            };
        }
    }
}
