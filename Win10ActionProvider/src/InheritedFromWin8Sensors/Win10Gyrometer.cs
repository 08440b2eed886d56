/*
 * Exposes a gyrometer's settings as property models and lets callers read or change them by
 * property key. The sensor object in _sensor comes from the base class. GetAllProperties,
 * GetProperty and SetProperty throw NotSupportedException while it is null. Editable values are
 * handed out as a boxed uint (report interval) or as an enum name string (reading transform), and
 * SetProperty expects those same types back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Windows.Devices.Sensors;
using Windows.Graphics.Display;
using ISHAutomation.CommonResources;
using SensorViewer.Common.Enums;
using SensorViewer.Common.PropertiesViewModels;
using WinRTActionProvider;
using WinRTActionProvider.Abstract;
using WinRTActionProvider.Sensors;

namespace ActionManager.Win10ActionProvider.Sensors.InheritedFromWin8Sensors
{
    public class Win10Gyrometer : WinRTGyrometer
    {
        public override IEnumerable<PropertyViewModel> GetAllProperties(
            WinRTSensorDataProvider api, GeneralSensor generalSensor)
        {
            if (_sensor == null)
            {
                throw new NotSupportedException();
            }
            // Four entries: the device id and the minimum interval are read-only, and the interval
            // is formatted with the invariant culture so the number carries no locale separators.
            // Report interval and reading transform are editable and take api and generalSensor
            // for the write path.
            return new List<PropertyViewModel>
            {
                GetSafelyReadOnlyProperty(ReadOnlySensorProperty.SensorId, () => _sensor.DeviceId),
                GetSafelyReadOnlyProperty(ReadOnlySensorProperty.MinimumReportInterval,
                    () => _sensor.MinimumReportInterval.ToString(CultureInfo.InvariantCulture)),
                GetSafelyReadWriteProperty(
                    ReadWriteSensorProperty.ReportInterval, () => _sensor.ReportInterval, api, generalSensor),
                GetSafelyReadWriteProperty(
                    ReadWriteSensorProperty.ReadingTransform, () => _sensor.ReadingTransform.ToString(), api, generalSensor)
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
                        // Parsing ignores case, so "portrait" and "Portrait" give the same
                        // orientation. A name that is not in DisplayOrientations throws
                        // ArgumentException, which the outer catch reports as
                        // InvalidPropertyValue.
                        var newTransform = (DisplayOrientations)Enum.Parse(typeof(DisplayOrientations), (string)value, true);
                        _sensor.ReadingTransform = newTransform;
                        break;
                    case ReadWriteSensorProperty.ReportInterval:
                        // Unboxing needs a boxed uint: a boxed int such as 20 throws
                        // InvalidCastException here and is wrapped below.
                        var newInterval = (uint)value;
                        // Intervals below the sensor's minimum are rejected: with a minimum of 16,
                        // a value of 10 throws here and surfaces as InvalidPropertyValue.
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
                // Exceptions already of the API's own type pass through unchanged, so the default
                // branch keeps its own reason and is not wrapped a second time.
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
