/*
 * Adapts the platform compass to the viewer's sensor model by exposing its report interval and
 * reading transform as editable properties and turning each reading into a SensorRecord. The
 * sensor object, polling and event wiring come from the WinRTCompass base class, while this class
 * overrides property access and record building. Property calls need a sensor already acquired,
 * and otherwise throw NotSupportedException. Heading accuracy travels as text beside the two
 * numeric headings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using ISHAutomation.CommonResources;
using SensorViewer.Common.Enums;
using SensorViewer.Common.PropertiesViewModels;
using WinRTActionProvider;
using WinRTActionProvider.Abstract;
using WinRTActionProvider.Sensors;
using Windows.Devices.Sensors;
using Windows.Graphics.Display;
using SensorViewer.Common.Utils;

namespace ActionManager.Win10ActionProvider.Sensors.InheritedFromWin8Sensors
{
    /// <summary>
    /// Win10 compass, similar to Win8 one but also reporting the heading accuracy
    /// </summary>
    public class Win10Compass : WinRTCompass
    {
        private const SensorType SENSOR_TYPE = SensorType.Compass;
        private readonly Metadata _metadata;

        public override IEnumerable<PropertyViewModel> GetAllProperties(WinRTSensorDataProvider api, GeneralSensor generalSensor)
        {
            if (_sensor == null)
                throw new NotSupportedException();

            // Read-only values are formatted with the invariant culture so the minimum interval
            // shows the same digits under any locale. The transform is listed as its enum name,
            // which is the form SetProperty parses back.
            return new List<PropertyViewModel>
                {
                    GetSafelyReadOnlyProperty(ReadOnlySensorProperty.DeviceId, () => _sensor.DeviceId),
                    GetSafelyReadOnlyProperty(ReadOnlySensorProperty.MinimumReportInterval, () => _sensor.MinimumReportInterval.ToString(CultureInfo.InvariantCulture)),
                    GetSafelyReadWriteProperty(ReadWriteSensorProperty.ReportInterval, () => _sensor.ReportInterval, api, generalSensor),
                    GetSafelyReadWriteProperty(ReadWriteSensorProperty.OrientationTransform, () => _sensor.ReadingTransform.ToString(), api, generalSensor),
                };
        }

        public override object GetProperty(ReadWriteSensorProperty property)
        {
            if (_sensor == null)
                throw new NotSupportedException();

            switch (property)
            {
                // Returns compass's ReadingTransform as string
                case ReadWriteSensorProperty.OrientationTransform:
                    // The enum name produced here, such as Landscape, is the same text SetProperty
                    // accepts, so a value read back can be written again unchanged.
                    return _sensor.ReadingTransform.ToString();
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
                DisplayOrientations orientation;

                switch (property)
                {
                    // Parse the value as string -> DisplayOrientations
                    case ReadWriteSensorProperty.OrientationTransform:
                        // The parse ignores case, so "landscape" selects
                        // DisplayOrientations.Landscape. A value that is not a string fails the
                        // cast, and an unknown name fails the parse. Both are wrapped below as
                        // InvalidOperation.
                        orientation = (DisplayOrientations) Enum.Parse(typeof (DisplayOrientations), (string) value, true);
                        _sensor.ReadingTransform = orientation;
                        break;

                    case ReadWriteSensorProperty.ReportInterval:
                        // This is an unboxing cast, so the value must be a boxed uint. A boxed int
                        // of the same number throws InvalidCastException.
                        interval = (uint)value;
                        // If the minimum is 16 ms, a request of 10 is rejected and 16 is accepted.
                        // The bare exception exists only to reach the wrapping catch below.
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
                // Exceptions already typed by this API, such as the one from the default case,
                // pass through with their original failure reason and are not rewrapped.
                throw;
            }
            catch (Exception e)
            {
                // if the orientation string wasn't emun member, or other problem
                throw new WinRTApiException(WinRTFailureReason.InvalidOperation, InvalidPropertyValueErrorMessage(property, value), e);
            }
        }

        protected override SensorRecord GetSensorRecord(CompassReading reading)
        {
            var accuracy = reading.HeadingAccuracy;
            var hMagnetic = reading.HeadingMagneticNorth;
            // A reading without a true-north heading is reported as 0 degrees, so a real heading
            // of 0 cannot be told apart from a missing one.
            var hTrue = reading.HeadingTrueNorth ?? 0d;

            // Data holds magnetic and then true heading. Accuracy is an enum, so it is placed as
            // its name in DataString. Metadata names all three fields in that order.
            return new SensorRecord
            {
                Data = new[]
                    {
                        hMagnetic,
                        hTrue,
                    },
                DataString = new[]
                    {
                        accuracy.ToString()
                    },
                Metadata = new[] { _metadata },
                Sensor =
                    new GeneralSensor(SensorType, SensorId)
                    {
                        Description = SensorType.Compass.ToString()
                    },
                TimeStamp = reading.Timestamp.LocalDateTime,
                SystemTimeStamp = SensorViewerCommonUtils.GetHighPrecisionLocalTime()
            };
        }

        public Win10Compass()
        {
            // Field names and units are paired by position: all three entries are in degrees, in
            // the order magnetic heading, true heading, accuracy.
            _metadata = new Metadata(SensorType.Compass.ToString(), new[] { "HeadingMagneticNorth", "HeadingTrueNorth", "HeadingAccuracy" })
            {
                DataFieldUnits = new[]
                                 {
                                    "degree", "degree", "degree"
                                 },
            };
        }
    }
}
