/*
 * Exposes an inclinometer's settings as property models, lets callers read and change them, and
 * turns each reading into a SensorRecord. Besides report interval and transform it offers the
 * reading type. Changing the reading type replaces the underlying Inclinometer with one created
 * for absolute or for relative readings. Events are stopped before that swap and started again
 * after it, so the handler follows the live instance. _sensor and _dataReceived come from the base
 * class, and GetAllProperties, GetProperty and SetProperty throw NotSupportedException while
 * _sensor is null.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Windows.Graphics.Display;
using Windows.Devices.Sensors;
using ISHAutomation.CommonResources;
using SensorViewer.Common.Enums;
using SensorViewer.Common.PropertiesViewModels;
using SensorViewer.Common.Utils;
using WinRTActionProvider;
using WinRTActionProvider.Abstract;
using WinRTActionProvider.Sensors;

namespace ActionManager.Win10ActionProvider.Sensors.InheritedFromWin8Sensors
{
    public class Win10Inclinometer : WinRTInclinometer
    {
        /// <summary>
        /// Fixed type name used for the metadata title and for the description text of each record.
        /// </summary>
        private const SensorType SENSOR_TYPE = SensorType.Inclinometer;
        /// <summary>
        /// Built once in the constructor and shared by every record this instance produces; it
        /// lists field names and units in the order the records store their values.
        /// </summary>
        private readonly Metadata _metadata;

        public override IEnumerable<PropertyViewModel> GetAllProperties(
            WinRTSensorDataProvider api, GeneralSensor generalSensor)
        {
            if (_sensor == null)
            {
                throw new NotSupportedException();
            }
            // Five entries: two read-only values and three editable ones, with the reading type
            // shown by its enum name.
            return new List<PropertyViewModel>
            {
                GetSafelyReadOnlyProperty(ReadOnlySensorProperty.SensorId, () => _sensor.DeviceId),
                GetSafelyReadOnlyProperty(ReadOnlySensorProperty.MinimumReportInterval,
                    () => _sensor.MinimumReportInterval.ToString(CultureInfo.InvariantCulture)),
                GetSafelyReadWriteProperty(
                    ReadWriteSensorProperty.ReportInterval, () => _sensor.ReportInterval, api, generalSensor),
                GetSafelyReadWriteProperty(
                    ReadWriteSensorProperty.ReadingTransform, () => _sensor.ReadingTransform.ToString(), api, generalSensor),
                GetSafelyReadWriteProperty(
                    ReadWriteSensorProperty.ReadingType, () => _sensor.ReadingType.ToString(), api, generalSensor),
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
                    return _sensor.ReadingTransform.ToString();
                case ReadWriteSensorProperty.ReportInterval:
                    return _sensor.ReportInterval;
                // Returned as the enum name, the same form that SetProperty parses back.
                case ReadWriteSensorProperty.ReadingType:
                    return _sensor.ReadingType.ToString();
                default:
                    throw new WinRTApiException(WinRTFailureReason.PropertyNotExists,
                        PropertyNotExistsErrorMessage(property.ToString()));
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
                        var newTransform = (DisplayOrientations)Enum.Parse(typeof(DisplayOrientations), (string)value, true);
                        _sensor.ReadingTransform = newTransform;
                        break;
                    case ReadWriteSensorProperty.ReportInterval:
                        var newInterval = (uint)value;
                        // Same check as for the other sensors: a value below MinimumReportInterval
                        // is rejected and reported as InvalidPropertyValue.
                        if (newInterval < _sensor.MinimumReportInterval)
                        {
                            throw new Exception();
                        }
                        _sensor.ReportInterval = newInterval;
                        break;
                    case ReadWriteSensorProperty.ReadingType:
                        // The parse ignores case. Choosing the type already in use does nothing,
                        // so the sensor and its subscription are left untouched.
                        var newType = (SensorReadingType)Enum.Parse(typeof(SensorReadingType), (string)value, true);
                        if (newType == _sensor.ReadingType)
                        {
                            break;
                        }
                        Inclinometer newInclinometer = null;
                        // Events are stopped only when a handler is set, matching the restart
                        // below, and this happens while _sensor still refers to the old instance.
                        if (_dataReceived != null)
                        {
                            StopEvent();
                        }
                        try
                        {
                            // Only Absolute and Relative create an instance; any other parsed
                            // value leaves newInclinometer null and goes down the failure path.
                            if (newType == SensorReadingType.Absolute)
                            {
                                newInclinometer = Inclinometer.GetDefault();
                            }
                            else if (newType == SensorReadingType.Relative)
                            {
                                newInclinometer = Inclinometer.GetDefaultForRelativeReadings();
                            }
                        }
                        catch
                        {
                            // Creation errors are treated like a null result, so the path below
                            // restarts events before it throws.
                            newInclinometer = null;
                        }
                        // On this path _sensor is unchanged, and its stopped events start again.
                        if (newInclinometer == null)
                        {
                            if (_dataReceived != null)
                            {
                                StartEvent();
                            }
                            throw new WinRTApiException(WinRTFailureReason.OtherReason,
                                string.Format("{0} property change failed for sensor {1}. Cannot create new sensor instance for {2}.", property, SensorType, newType));
                        }
                        // From here on, every property read and the following StartEvent use the
                        // new instance.
                        _sensor = newInclinometer;
                        if (_dataReceived != null)
                        {
                            StartEvent();
                        }
                        break;
                    default:
                        throw new WinRTApiException(WinRTFailureReason.PropertyNotExists,
                            PropertyNotExistsErrorMessage(property.ToString()));
                }
            }
            catch (WinRTApiException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // Any other exception, such as a failed cast or parse, becomes
                // InvalidPropertyValue, with the original kept as the inner exception.
                throw new WinRTApiException(WinRTFailureReason.InvalidPropertyValue,
                     InvalidPropertyValueErrorMessage(property, value), ex);
            }
        }

        /// <summary>
        /// The numeric angles go into Data in the order pitch, roll, yaw. Yaw accuracy is not
        /// numeric, so it is carried as a string in DataString. The four metadata field names
        /// follow the same layout: the Data entries first, then the DataString entry.
        /// </summary>
        protected override SensorRecord GetSensorRecord(InclinometerReading reading)
        {
            var pitchDegree = reading.PitchDegrees;
            var rollDegree = reading.RollDegrees;
            var yawAccuracy = reading.YawAccuracy;
            var yawDegrees = reading.YawDegrees;
            return new SensorRecord
            {
                Data = new double[]
                {
                    pitchDegree,
                    rollDegree,
                    yawDegrees,
                },
                DataString = new [] { yawAccuracy.ToString() },
                Metadata = new [] { _metadata },
                Sensor = new GeneralSensor(SensorType, SensorId)
                {
                    Description = SENSOR_TYPE.ToString()
                },
                TimeStamp = reading.Timestamp.LocalDateTime,
                SystemTimeStamp = SensorViewerCommonUtils.GetHighPrecisionLocalTime()
            };
        }

        /// <summary>
        /// Units pair with field names by position; the trailing empty unit belongs to YawAccuracy.
        /// </summary>
        public Win10Inclinometer()
            : base()
        {
            _metadata = new Metadata(SENSOR_TYPE.ToString(),
                new[]
                {
                    "PitchDegrees", "RollDegrees", "YawDegrees", "YawAccuracy",
                })
            {
                DataFieldUnits = new[]
                {
                    "degree", "degree", "degree", ""
                }
            };
        }
    }
}
