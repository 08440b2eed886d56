/*
 * Exposes the settings of the sensor held in _sensor as property models, with the report interval
 * as its only editable value. The instance comes from the base class. GetAllProperties,
 * GetProperty and SetProperty throw NotSupportedException while it is null, and every other
 * failure is reported through WinRTApiException.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Windows.Devices.Sensors;
using ISHAutomation.CommonResources;
using SensorViewer.Common.Enums;
using SensorViewer.Common.PropertiesViewModels;
using WinRTActionProvider;
using WinRTActionProvider.Abstract;
using WinRTActionProvider.Sensors;

namespace ActionManager.Win10ActionProvider.Sensors.InheritedFromWin8Sensors
{
    public class Win10LightSensor : WinRTLightSensor
    {
        public override IEnumerable<PropertyViewModel> GetAllProperties(
            WinRTSensorDataProvider api, GeneralSensor generalSensor)
        {
            if (_sensor == null)
            {
                throw new NotSupportedException();
            }
            // Three entries; only ReportInterval takes api and generalSensor, since it is the one
            // value that can be written.
            return new List<PropertyViewModel>
            {
                GetSafelyReadOnlyProperty(ReadOnlySensorProperty.SensorId, () => _sensor.DeviceId),
                GetSafelyReadOnlyProperty(ReadOnlySensorProperty.MinimumReportInterval,
                    () => _sensor.MinimumReportInterval.ToString(CultureInfo.InvariantCulture)),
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
                // Returned as a boxed uint, the same type that SetProperty unboxes.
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
                        // A boxed int or any other value that is not a uint throws
                        // InvalidCastException here, and the outer catch reports it as
                        // InvalidPropertyValue.
                        var newInterval = (uint)value;
                        // With a minimum of 16, a request for 8 is rejected, while 16 or more is
                        // applied directly.
                        if (newInterval < _sensor.MinimumReportInterval)
                        {
                            throw new Exception();
                        }
                        _sensor.ReportInterval = newInterval;
                        break;
                    default:
                        // Any other key is unknown to this sensor and is reported as
                        // PropertyNotExists, which the first catch rethrows unchanged.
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
                throw new WinRTApiException(WinRTFailureReason.InvalidPropertyValue,
                    InvalidPropertyValueErrorMessage(property, value), ex);
            }
        }
    }
}
