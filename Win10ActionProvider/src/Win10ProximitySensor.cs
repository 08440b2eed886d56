/*
 * Wraps a WinRT proximity sensor that is handed in, not looked up, and turns its readings into
 * SensorRecords for polling and for events. The two-argument InitDefault must run first: it stores
 * the sensor and the data handler that GetAllProperties, Poll, StartEvent and ReadingChanged
 * depend on, while the inherited overload always throws. Poll and ReadingChanged both build
 * records through GetSensorRecord, so polled and event records have the same shape. Clear drops
 * only the handler and leaves the sensor in place.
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

namespace ActionManager.Win10ActionProvider.Sensors
{
    /// <summary>
    /// Adapter over a proximity sensor found by the device watcher. Only the two-argument
    /// InitDefault sets it up; it has no writable properties.
    /// </summary>
    public class Win10ProximitySensor : WinRTSensor
    {
        private const SensorType SENSOR_TYPE = SensorType.ProximitySensor;

        private ProximitySensor _sensor;
        private NewSensorDataReceived _dataReceived;
        /// <summary>
        /// Two fields, distance in Data and IsDetected in DataString; the units line up with the
        /// names by index, and the empty unit belongs to the boolean.
        /// </summary>
        private readonly Metadata _metadata = new Metadata(SENSOR_TYPE.ToString(), new[] { "DistanceInMillimeters", "IsDetected" })
        {
            DataFieldUnits = new[] { "millimeter", "" }
        };

        public override SensorType SensorType => SENSOR_TYPE;

        public override Task InitDefault(uint timeout, NewSensorDataReceived newSensorDataHandler)
        {
            // A proximity sensor is opened from its device Id, so this overload cannot serve.
            throw new NotSupportedException("Use InitDefault(ProximitySensor, NewSensorDataReceived)");
        }

        /// <summary>
        /// No check is made here: a null sensor leaves GetAllProperties and Poll throwing
        /// NotSupportedException later.
        /// </summary>
        public void InitDefault(ProximitySensor sensor, NewSensorDataReceived newSensorDataHandler)
        {
            _dataReceived = newSensorDataHandler;
            _sensor = sensor;
        }

        public override IEnumerable<PropertyViewModel> GetAllProperties(WinRTSensorDataProvider api, GeneralSensor generalSensor)
        {
            if (_sensor == null)
            {
                throw new NotSupportedException();
            }
            return new List<PropertyViewModel>
            {
                GetSafelyReadOnlyProperty(ReadOnlySensorProperty.DeviceId, () => _sensor.DeviceId),
            };
        }

        /// <summary>
        /// There is no read-write property, so every request ends in PropertyNotExists, whatever
        /// the property.
        /// </summary>
        public override object GetProperty(ReadWriteSensorProperty property)
        {
            throw new WinRTApiException(WinRTFailureReason.PropertyNotExists, PropertyNotExistsErrorMessage(property.ToString()));
        }

        public override void SetProperty(ReadWriteSensorProperty property, object value)
        {
            throw new WinRTApiException(WinRTFailureReason.PropertyNotExists, PropertyNotExistsErrorMessage(property.ToString()));
        }

        protected override SensorRecord Poll(uint timeout)
        {
            if (_sensor == null)
            {
                throw new NotSupportedException();
            }
            var reading = _sensor.GetCurrentReading();
            // No reading available comes back as null; it is reported as ReadingIsNull instead of
            // being turned into a record.
            if (reading == null)
            {
                throw new WinRTApiException(WinRTFailureReason.ReadingIsNull, GetReadingNullError());
            }
            return GetSensorRecord(reading);
        }

        public override bool StartEvent()
        {
            // From here each ReadingChanged event produces a record for the stored handler;
            // StopEvent removes the same method.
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
            // If events are still subscribed after this, ReadingChanged still runs, but the
            // null-conditional call drops the record.
            _dataReceived = null;
        }

        private void ReadingChanged(ProximitySensor sender, ProximitySensorReadingChangedEventArgs e)
        {
            // A null error argument marks a successful reading.
            _dataReceived?.Invoke(GetSensorRecord(e.Reading), null, SensorEventType.ReadingChanged);
        }

        private SensorRecord GetSensorRecord(ProximitySensorReading reading)
        {
            // DistanceInMillimeters is nullable, and a missing distance becomes 0. IsDetected is
            // sent as the text "True" or "False". TimeStamp is the sensor's own time in local
            // time, and SystemTimeStamp is the host clock when the record is built.
            return new SensorRecord
            {
                Data = new double[] { reading.DistanceInMillimeters ?? 0 },
                DataString = new[] { reading.IsDetected.ToString() },
                Metadata = new[] { _metadata },
                Sensor = new GeneralSensor(SensorType, SensorId) { Description = SensorType.ToString() },
                TimeStamp = reading.Timestamp.LocalDateTime,
                SystemTimeStamp = SensorViewerCommonUtils.GetHighPrecisionLocalTime()
            };
        }
    }
}
