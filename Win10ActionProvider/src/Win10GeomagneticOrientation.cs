/*
 * Wraps the Windows absolute orientation sensor, which fuses the compass with the other motion
 * sensors, for the orientation base class. InitDefault must run first: it stores the data callback
 * and obtains the sensor, and every other member throws NotSupportedException while the sensor is
 * still null. Property reads and writes go straight to the sensor object. Write failures are
 * turned into WinRTApiException with a failure reason the caller can act on. The base class
 * reaches the sensor and the callback through the two overridden properties at the end.
 */
using ActionManager.Win10ActionProvider.Sensors.InheritedFromWin8Sensors;
using ISHAutomation.CommonResources;
using SensorViewer.Common.Enums;
using SensorViewer.Common.PropertiesViewModels;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using Windows.Devices.Sensors;

namespace ActionManager.Win10ActionProvider.Sensors
{
    class Win10GeomagneticOrientation : WinRTActionProvider.Sensors.WinRTOrientationBase
    {
        private const SensorType SENSOR_TYPE = SensorType.GeomagneticOrientation;

        /// <summary>
        /// Null until InitDefault succeeds, and the null checks in the methods below rely on that.
        /// </summary>
        protected OrientationSensor _sensor;

        /// <summary>
        /// Holds the handler passed to InitDefault. It is stored even when no sensor is found, so
        /// it stays set after a failed initialization.
        /// </summary>
        private WinRTActionProvider.Abstract.NewSensorDataReceived _dataReceived;

        public async override Task InitDefault(uint timeout, WinRTActionProvider.Abstract.NewSensorDataReceived newSensorDataHandler)
        {
            _dataReceived = newSensorDataHandler;
            // The Absolute reading type gives orientation relative to magnetic north. Task.Run
            // keeps the lookup off the caller's thread, and ConfigureAwait(false) lets the rest of
            // the method run without the captured context.
            _sensor = await Task.Run(() => OrientationSensor.GetDefault(SensorReadingType.Absolute, SensorOptimizationGoal.PowerEfficiency)).ConfigureAwait(false);
            // GetDefault returns null when the device has no matching sensor, and this is reported
            // as SensorNotInitiated.
            if (_sensor == null)
            {
                throw new WinRTActionProvider.WinRTApiException(WinRTActionProvider.WinRTFailureReason.SensorNotInitiated, SensorInitFailedError());
            }
        }

        public override SensorType SensorType
        {
            get
            {
                return SENSOR_TYPE;
            }
        }

        public override IEnumerable<PropertyViewModel> GetAllProperties(WinRTActionProvider.Abstract.WinRTSensorDataProvider api, GeneralSensor generalSensor)
        {
            if (_sensor == null)
            {
                throw new NotSupportedException();
            }
            // Builds five entries, three read-only and two writable. Each value is passed as a
            // delegate rather than read here, and the writable entries also receive api and
            // generalSensor.
            return new List<PropertyViewModel> {
            GetSafelyReadOnlyProperty(WinRTActionProvider.ReadOnlySensorProperty.DeviceID,()=>_sensor.DeviceId),
            GetSafelyReadOnlyProperty(WinRTActionProvider.ReadOnlySensorProperty.DeviceType,()=> _sensor.ReadingType.ToString()),
            GetSafelyReadOnlyProperty(WinRTActionProvider.ReadOnlySensorProperty.MinimumReportInterval, ()=>_sensor.MinimumReportInterval.ToString(CultureInfo.InvariantCulture)),
            GetSafelyReadWriteProperty(ReadWriteSensorProperty.ReportInterval, ()=>_sensor.ReportInterval, api, generalSensor),
            GetSafelyReadWriteProperty(ReadWriteSensorProperty.ReadingTransform, ()=>_sensor.ReadingTransform.ToString(), api, generalSensor),
            };
        }

        public override object GetProperty(ReadWriteSensorProperty property)
        {
            if (_sensor == null)
            {
                throw new NotSupportedException();
            }
            // Only the two writable properties are readable here. ReadingTransform is returned as
            // its enum name, and ReportInterval as the raw uint in milliseconds.
            switch (property)
            {
                case ReadWriteSensorProperty.ReadingTransform: return _sensor.ReadingTransform.ToString();
                case ReadWriteSensorProperty.ReportInterval: return _sensor.ReportInterval;
                default: throw new WinRTActionProvider.WinRTApiException(WinRTActionProvider.WinRTFailureReason.PropertyNotSupported, PropertyNotExistsErrorMessage(property.ToString()));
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
                        {
                            // The value must be a string, and Enum.Parse ignores case, so
                            // "landscape" becomes Landscape. A non-string value or an unknown name
                            // throws, and the catch below turns it into WrongParameter.
                            var transform = (Windows.Graphics.Display.DisplayOrientations)Enum.Parse(typeof(Windows.Graphics.Display.DisplayOrientations), (string)value, true);
                            _sensor.ReadingTransform = transform;
                            break;
                        }
                    case ReadWriteSensorProperty.ReportInterval:
                        {
                            // Unboxing needs a boxed uint exactly, so a boxed int throws
                            // InvalidCastException. For example, with a MinimumReportInterval of
                            // 16, a value of 10 is rejected and 20 is applied.
                            var reportInterval = (UInt32)value;
                            if (reportInterval < _sensor.MinimumReportInterval)
                            {
                                throw new Exception();
                            }
                            _sensor.ReportInterval = reportInterval;
                            break;
                        }
                    default: throw new WinRTActionProvider.WinRTApiException(WinRTActionProvider.WinRTFailureReason.PropertyNotSupported, PropertyNotExistsErrorMessage(property.ToString()));
                }
            }
            catch (WinRTActionProvider.WinRTApiException )
            {
                // Rethrowing here keeps the PropertyNotSupported error from the default case
                // instead of rewrapping it as WrongParameter.
                throw;
            }
            catch (Exception ex)
            {
                // Any other failure, such as a bad cast, a parse error or a value below the
                // minimum, becomes WrongParameter, with the original exception kept as the inner
                // exception.
                throw new WinRTActionProvider.WinRTApiException(WinRTActionProvider.WinRTFailureReason.WrongParameter, InvalidPropertyValueErrorMessage(property, value), ex);
            }
        }

        /// <summary>
        /// Gives the base class the sensor, which is null before InitDefault.
        /// </summary>
        protected override OrientationSensor OrientationSensor
        {
            get
            {
                return _sensor;
            }
        }

        /// <summary>
        /// Backed by this class's own field, so a handler set through this property is the same one
        /// InitDefault stored.
        /// </summary>
        protected override WinRTActionProvider.Abstract.NewSensorDataReceived DataReceived
        {
            get
            {
                return _dataReceived;
            }
            set
            {
                _dataReceived = value;
            }
        }
    }
}
