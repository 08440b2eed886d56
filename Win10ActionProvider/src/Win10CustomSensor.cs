/*
 * Wraps a Windows custom sensor chosen by DeviceInformation and reports its readings as
 * SensorRecords whose values are all strings. InitDefault with a device must succeed first. It
 * stores the data handler, opens the sensor and derives a short hex id from the device id. Until
 * then the property methods and Poll throw NotSupportedException. Readings reach callers either on
 * demand through Poll or through ReadingChanged after StartEvent, and both paths build records
 * with GetSensorRecord. Each record names its values by looking up the reading's property keys in
 * a fixed table, and each one replaces the shared metadata.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using ISHAutomation.CommonResources;
using log4net;
using SensorViewer.Common.Enums;
using SensorViewer.Common.PropertiesViewModels;
using SensorViewer.Common.Utils;
using WinRTActionProvider;
using WinRTActionProvider.Abstract;
using Windows.Devices.Enumeration;
using Windows.Devices.Sensors.Custom;
using System.Runtime.InteropServices.WindowsRuntime;

namespace ActionManager.Win10ActionProvider.Sensors
{
    public class Win10CustomSensor : WinRTSensor
    {
        /// <summary>
        /// Null until InitDefault succeeds.
        /// </summary>
        private CustomSensor _sensor;
        /// <summary>
        /// Handler for event-driven records; Clear sets it to null, after which ReadingChanged
        /// drops readings.
        /// </summary>
        private NewSensorDataReceived _dataReceived;
        /// <summary>
        /// Matches a device id with two '#' separators followed by a braced, five-part hyphenated
        /// id and a trailing backslash segment. Group 1 captures the first part, because the greedy
        /// capture must still leave four hyphens for the rest.
        /// </summary>
        private static readonly Regex _deviceIdRegex = new Regex(@"\\\\.*\\.*#.*#\{(.*)-.*-.*-.*-.*\}\\.*$", RegexOptions.IgnoreCase);
        /// <summary>
        /// Rebuilt for every reading, so its field list matches the record built most recently.
        /// </summary>
        private Metadata _metadata;
        private readonly ILog _logger;
        /// <summary>
        /// Maps reading property keys, each written as a braced identifier, a space and a number,
        /// to display names. Lookups are exact and case-sensitive, and a key not listed is shown as
        /// it is. The two key groups both use the names Value1 to Value28.
        /// </summary>
        private readonly Dictionary<string, string> _valueDict = new Dictionary<string, string>()
        {
            {"{B14C764F-07CF-41E8-9D82-EBE3D0776A6F} 5", "USAGE"},
            {"{B14C764F-07CF-41E8-9D82-EBE3D0776A6F} 6", "BOOLEN_ARRAY"},
            {"{B14C764F-07CF-41E8-9D82-EBE3D0776A6F} 7", "Value1"},
            {"{B14C764F-07CF-41E8-9D82-EBE3D0776A6F} 8", "Value2"},
            {"{B14C764F-07CF-41E8-9D82-EBE3D0776A6F} 9", "Value3"},
            {"{B14C764F-07CF-41E8-9D82-EBE3D0776A6F} 10", "Value4"},
            {"{B14C764F-07CF-41E8-9D82-EBE3D0776A6F} 11", "Value5"},
            {"{B14C764F-07CF-41E8-9D82-EBE3D0776A6F} 12", "Value6"},
            {"{B14C764F-07CF-41E8-9D82-EBE3D0776A6F} 13", "Value7"},
            {"{B14C764F-07CF-41E8-9D82-EBE3D0776A6F} 14", "Value8"},
            {"{B14C764F-07CF-41E8-9D82-EBE3D0776A6F} 15", "Value9"},
            {"{B14C764F-07CF-41E8-9D82-EBE3D0776A6F} 16", "Value10"},
            {"{B14C764F-07CF-41E8-9D82-EBE3D0776A6F} 17", "Value11"},
            {"{B14C764F-07CF-41E8-9D82-EBE3D0776A6F} 18", "Value12"},
            {"{B14C764F-07CF-41E8-9D82-EBE3D0776A6F} 19", "Value13"},
            {"{B14C764F-07CF-41E8-9D82-EBE3D0776A6F} 20", "Value14"},
            {"{B14C764F-07CF-41E8-9D82-EBE3D0776A6F} 21", "Value15"},
            {"{B14C764F-07CF-41E8-9D82-EBE3D0776A6F} 22", "Value16"},
            {"{B14C764F-07CF-41E8-9D82-EBE3D0776A6F} 23", "Value17"},
            {"{B14C764F-07CF-41E8-9D82-EBE3D0776A6F} 24", "Value18"},
            {"{B14C764F-07CF-41E8-9D82-EBE3D0776A6F} 25", "Value19"},
            {"{B14C764F-07CF-41E8-9D82-EBE3D0776A6F} 26", "Value20"},
            {"{B14C764F-07CF-41E8-9D82-EBE3D0776A6F} 27", "Value21"},
            {"{B14C764F-07CF-41E8-9D82-EBE3D0776A6F} 28", "Value22"},
            {"{B14C764F-07CF-41E8-9D82-EBE3D0776A6F} 29", "Value23"},
            {"{B14C764F-07CF-41E8-9D82-EBE3D0776A6F} 30", "Value24"},
            {"{B14C764F-07CF-41E8-9D82-EBE3D0776A6F} 31", "Value25"},
            {"{B14C764F-07CF-41E8-9D82-EBE3D0776A6F} 32", "Value26"},
            {"{B14C764F-07CF-41E8-9D82-EBE3D0776A6F} 33", "Value27"},
            {"{B14C764F-07CF-41E8-9D82-EBE3D0776A6F} 34", "Value28"},
            {"{C458F8A7-4AE8-4777-9607-2E9BDD65110A} 2", "SENSOR_DATA_TYPE_TIMESTAMP"},
            {"{C458F8A7-4AE8-4777-9607-2E9BDD65110A} 160", "Value0"},
            {"{C458F8A7-4AE8-4777-9607-2E9BDD65110A} 161", "Value1"},
            {"{C458F8A7-4AE8-4777-9607-2E9BDD65110A} 162", "Value2"},
            {"{C458F8A7-4AE8-4777-9607-2E9BDD65110A} 163", "Value3"},
            {"{C458F8A7-4AE8-4777-9607-2E9BDD65110A} 164", "Value4"},
            {"{C458F8A7-4AE8-4777-9607-2E9BDD65110A} 165", "Value5"},
            {"{C458F8A7-4AE8-4777-9607-2E9BDD65110A} 166", "Value6"},
            {"{C458F8A7-4AE8-4777-9607-2E9BDD65110A} 167", "Value7"},
            {"{C458F8A7-4AE8-4777-9607-2E9BDD65110A} 168", "Value8"},
            {"{C458F8A7-4AE8-4777-9607-2E9BDD65110A} 169", "Value9"},
            {"{C458F8A7-4AE8-4777-9607-2E9BDD65110A} 170", "Value10"},
            {"{C458F8A7-4AE8-4777-9607-2E9BDD65110A} 171", "Value11"},
            {"{C458F8A7-4AE8-4777-9607-2E9BDD65110A} 172", "Value12"},
            {"{C458F8A7-4AE8-4777-9607-2E9BDD65110A} 173", "Value13"},
            {"{C458F8A7-4AE8-4777-9607-2E9BDD65110A} 174", "Value14"},
            {"{C458F8A7-4AE8-4777-9607-2E9BDD65110A} 175", "Value15"},
            {"{C458F8A7-4AE8-4777-9607-2E9BDD65110A} 176", "Value16"},
            {"{C458F8A7-4AE8-4777-9607-2E9BDD65110A} 177", "Value17"},
            {"{C458F8A7-4AE8-4777-9607-2E9BDD65110A} 178", "Value18"},
            {"{C458F8A7-4AE8-4777-9607-2E9BDD65110A} 179", "Value19"},
            {"{C458F8A7-4AE8-4777-9607-2E9BDD65110A} 180", "Value20"},
            {"{C458F8A7-4AE8-4777-9607-2E9BDD65110A} 181", "Value21"},
            {"{C458F8A7-4AE8-4777-9607-2E9BDD65110A} 182", "Value22"},
            {"{C458F8A7-4AE8-4777-9607-2E9BDD65110A} 183", "Value23"},
            {"{C458F8A7-4AE8-4777-9607-2E9BDD65110A} 184", "Value24"},
            {"{C458F8A7-4AE8-4777-9607-2E9BDD65110A} 185", "Value25"},
            {"{C458F8A7-4AE8-4777-9607-2E9BDD65110A} 186", "Value26"},
            {"{C458F8A7-4AE8-4777-9607-2E9BDD65110A} 187", "Value27"},
            {"{C458F8A7-4AE8-4777-9607-2E9BDD65110A} 188", "Value28"}
        };
        /// <summary>
        /// Short hex text taken from the device id, or null when the id does not match the pattern.
        /// </summary>
        private string _customSensorId;
        /// <summary>
        /// Device name from DeviceInformation, used as the metadata title.
        /// </summary>
        private string _customName;
      
        public Win10CustomSensor()
            : base()
        {
            // The logger is named after the runtime type.
            _logger = LogManager.GetLogger(GetType());
        }

        public override SensorType SensorType
        {
            get { return SensorType.CustomSensor; }
        }

        public override IEnumerable<PropertyViewModel> GetAllProperties(
            WinRTSensorDataProvider api, GeneralSensor generalSensor)
        {
            if (_sensor == null)
            {
                throw new NotSupportedException();
            }
            // Three entries; only the report interval is editable.
            return new List<PropertyViewModel>
            {
                GetSafelyReadOnlyProperty(ReadOnlySensorProperty.SensorId, () => _sensor.DeviceId),
                GetSafelyReadOnlyProperty(ReadOnlySensorProperty.MinimumReportInterval, () => _sensor.MinimumReportInterval.ToString(CultureInfo.InvariantCulture)),
              
                GetSafelyReadWriteProperty(
                    ReadWriteSensorProperty.ReportInterval, () => _sensor.ReportInterval, api, generalSensor)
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
                    return _sensor.ReportInterval;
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
                    case ReadWriteSensorProperty.ReportInterval:
                        // Needs a boxed uint; any other boxed type fails the cast and is wrapped
                        // as InvalidPropertyValue.
                        var newInterval = (uint)value;
                        // A value below the sensor's minimum, say 5 against 10, is rejected the
                        // same way.
                        if (newInterval < _sensor.MinimumReportInterval)
                        {
                            throw new Exception();
                        }
                        _sensor.ReportInterval = newInterval;
                        break;
                    default:
                        throw new WinRTApiException(WinRTFailureReason.InvalidPropertyValue,
                            InvalidPropertyValueErrorMessage(property, value));
                }
            }
            catch (WinRTApiException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new WinRTApiException(WinRTFailureReason.InvalidPropertyValue,
                    InvalidPropertyValueErrorMessage(property, value), ex);
            }
        }

        protected override SensorRecord Poll(uint timeout)
        {
            if (_sensor == null)
            {
                throw new NotSupportedException();
            }

            // Reads the latest value synchronously; a null reading is reported as ReadingIsNull
            // instead of producing an empty record.
            var sensorReading = _sensor.GetCurrentReading();
            if (sensorReading == null)
            {
                throw new WinRTApiException(WinRTFailureReason.ReadingIsNull, GetReadingNullError());
            }
            return GetSensorRecord(sensorReading);
        }

        /// <summary>
        /// Starts Event data gathering by subscribing to the ReadingChanged event.
        /// </summary>
        public override bool StartEvent()
        {
            // Requires _sensor from a successful InitDefault; records then reach _dataReceived
            // through ReadingChanged.
            _sensor.ReadingChanged += ReadingChanged;
            return true;
        }

        /// <summary>
        /// Stops data gathering by unsubscribing from ReadingChanged event.
        /// </summary>
        public override bool StopEvent()
        {
            // Pairs with StartEvent, and _sensor must be set here as well.
            _sensor.ReadingChanged -= ReadingChanged;
            return true;
        }

        protected override void Clear()
        {
            // Only the handler is dropped; _sensor and any event subscription stay as they are.
            _dataReceived = null;
        }
       

        public override Task InitDefault(uint timeout, NewSensorDataReceived newSensorDataHandler)
        {
            // A custom sensor cannot be picked without a device, so this overload always refuses;
            // callers use the overload that takes DeviceInformation.
            throw new NotSupportedException("Use InitDefault(DeviceInformation, NewSensorDataReceived)");
        }

        public bool InitDefault(uint timeout, DeviceInformation customSensorDevice, NewSensorDataReceived newSensorDataHandler)
        {
            // The handler is stored before the sensor is opened, so it stays set even when this
            // method returns false.
            _dataReceived = newSensorDataHandler;
            try
            {
                // Waits synchronously for the device to be opened by its id, through
                // GetSensorWithTimeout with the given timeout.
                _sensor = GetSensorWithTimeout(CustomSensor.FromIdAsync(customSensorDevice.Id), timeout).Result;
            }
            catch (TimeoutException ex)
            {
                // A timeout is logged at Info level and any other failure at Error level; both
                // cases return false rather than throwing.
                _logger.Info(ex.Message, ex);
                return false;
            }
            catch (Exception ex)
            {
                _logger.Error(ex.Message, ex);
                return false;
            }
            // A null sensor without an exception also counts as failure, and the name and id are
            // then left as they were.
            if (_sensor == null)
            {
                return false;
            }
            _customName = customSensorDevice.Name;
            // Set last; it may be null when the id lacks the expected pattern.
            _customSensorId = GetDeviceIDFromGUID(customSensorDevice);

            return true;
        }

        /// <summary>
        /// Return the device id of CustomSensor. This field not exist in Win10ReadOnlySensorProperty cause every
        /// Custom sensor have his own device ID.
        /// </summary>
        public string GetDescriptionProperty()
        {
            if (_customSensorId == null)
            {
                return "";
            }
            string result;
            // A single digit is padded with a zero: a captured "0000000a" is trimmed to "a" and
            // becomes "0x0a", while "0000002a" gives "0x2a".
            if (_customSensorId.Length == 1)
            {
                result = "0x0" + _customSensorId;
            }
            else
            {
                result = "0x" + _customSensorId;
            }
            return result;
        }

        /// <summary>
        /// Get The custom sensor device id from custom information.
        /// </summary>
        private string GetDeviceIDFromGUID(DeviceInformation customSensorDevice)
        {
            Match match = _deviceIdRegex.Match(customSensorDevice.Id);
            if (match.Success)
            {
                // Leading zeros are removed so that GetDescriptionProperty can apply its own
                // padding.
                return match.Groups[1].Value.TrimStart('0');
            }
            return null;
        }

        private void ReadingChanged(CustomSensor sender, CustomSensorReadingChangedEventArgs e)
        {
            // The null-conditional call skips readings that arrive after Clear, and null is passed
            // as the second argument.
            _dataReceived?.Invoke(GetSensorRecord(e.Reading), null, SensorEventType.NewDataReceived);
        }

        private SensorRecord GetSensorRecord(CustomSensorReading reading)
        {
            List<string> names = new List<string>();
            List<string> values = new List<string>();
            // Names and values are collected in one pass, so entry i of DataFields labels entry i
            // of DataString.
            foreach (var kvp in reading.Properties)
            {
                names.Add(_valueDict.ContainsKey(kvp.Key) ? _valueDict[kvp.Key] : kvp.Key);
                values.Add(kvp.Value.ToString());
            }
            // Metadata is recreated for each reading, so the field list follows whatever keys that
            // reading holds. The units array gets one null entry per field.
            _metadata = new Metadata(_customName);
            _metadata.DataFields = names.ToArray();
            _metadata.DataFieldUnits = new string[names.Count];
            
            // No numeric Data array is filled: every value is text in DataString. The record's
            // description is the short hex id.
            return new SensorRecord
            {
                DataString = values.ToArray(),
                Metadata = new[] { _metadata },
                Sensor = new GeneralSensor(SensorType, SensorId){Description = GetDescriptionProperty()},
                TimeStamp = reading.Timestamp.LocalDateTime,
                SystemTimeStamp = SensorViewerCommonUtils.GetHighPrecisionLocalTime(),
                
            };
        }
    }
}
