// Stand-in for the sensor host's framework: the records, enums, property view models and helpers
// that the host and its plug-ins share (ISHAutomation.CommonResources, SensorViewer.Common).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using SensorViewer.Common.Enums;
using WinRTActionProvider.Abstract;

namespace SensorViewer.Common
{
    public static class StringExtensions
    {
        public static bool IsNullOrEmpty(this string value) => string.IsNullOrEmpty(value);
    }
}

namespace SensorViewer.Common.Utils
{
    public static class SensorViewerCommonUtils
    {
        public static DateTime GetHighPrecisionLocalTime() => DateTime.Now;
    }
}

namespace SensorViewer.Common.Enums
{
    public enum SensorType
    {
        Accelerometer,
        Compass,
        Gyrometer,
        Inclinometer,
        LightSensor,
        OrientationSensor,
        SimpleOrientationSensor,
        ActivitySensor,
        Altimeter,
        Barometer,
        Magnetometer,
        Pedometer,
        LinearAccelerometer,
        Gravity,
        RelativeOrientationSensor,
        GeomagneticOrientation,
        ProximitySensor,
        CustomSensor,
    }

    /// <summary>
    /// The writable properties. The sensors name them by what they are (ReportInterval, Transform,
    /// ReadingType) and the host's editors by their kind of value, so the names of one property share its value.
    /// </summary>
    public enum ReadWriteSensorProperty
    {
        SensorReportInterval,
        ReportInterval = SensorReportInterval,
        ReportLatency,
        DisplayOrientations,
        Transform = DisplayOrientations,
        OrientationTransform = DisplayOrientations,
        ReadingTransform = DisplayOrientations,
        ActivitySensorSubscribedActivities,
        ReadingType = ActivitySensorSubscribedActivities,
    }

    public enum SensorEventType
    {
        None,
        ReadingChanged,
        DataUpdated,
        NewDataReceived,
    }
}

namespace SensorViewer.Common.PropertiesViewModels
{
    /// <summary>One property of a sensor as the host shows it: its name, its value as text, or the error reading it.</summary>
    public abstract class PropertyViewModel
    {
        protected PropertyViewModel(string name, string value, Exception error, bool isReadOnly)
        {
            Name = name;
            Value = value;
            Error = error;
            IsReadOnly = isReadOnly;
        }

        public string Name { get; }
        public string Value { get; }
        public Exception Error { get; }
        public bool IsReadOnly { get; }
    }

    public class ReadOnlyPropertyViewModel : PropertyViewModel
    {
        public ReadOnlyPropertyViewModel(string name, string value, Exception error)
            : base(name, value, error, true)
        {
        }
    }

    public class UintPropertyViewModel : PropertyViewModel
    {
        public UintPropertyViewModel(ReadWriteSensorProperty propertyType, uint value, WinRTSensorDataProvider api,
            ISHAutomation.CommonResources.GeneralSensor generalSensor, Exception error)
            : base(propertyType.ToString(), value.ToString(), error, false)
        {
        }
    }

    /// <summary>A writable property whose values are the names of an enum.</summary>
    public class EnumPropertyViewModel : PropertyViewModel
    {
        public EnumPropertyViewModel(ReadWriteSensorProperty propertyType, string value, Type enumType, WinRTSensorDataProvider api,
            ISHAutomation.CommonResources.GeneralSensor generalSensor, Exception error)
            : base(propertyType.ToString(), value, error, false)
        {
            Options = Enum.GetNames(enumType);
        }

        public string[] Options { get; }
    }
}

namespace ISHAutomation.CommonResources
{
    public class GeneralSensor
    {
        public GeneralSensor(SensorType sensorType, int sensorId)
        {
            SensorType = sensorType;
            SensorId = sensorId;
        }

        public SensorType SensorType { get; }
        public int SensorId { get; }
        public string FriendlyName { get; set; }
        public string Description { get; set; }
    }

    /// <summary>The names (and units) of a record's values: Data first, then DataString.</summary>
    public class Metadata
    {
        public Metadata(string name, string[] dataFields = null)
        {
            Name = name;
            DataFields = dataFields;
        }

        public string Name { get; }
        public string[] DataFields { get; set; }
        public string[] DataFieldUnits { get; set; }
    }

    public class SensorRecord
    {
        public double[] Data { get; set; }
        public string[] DataString { get; set; }
        public Metadata[] Metadata { get; set; }
        public GeneralSensor Sensor { get; set; }
        public DateTime TimeStamp { get; set; }
        public DateTime SystemTimeStamp { get; set; }
    }

    /// <summary>Several records of one reading, such as one per step kind.</summary>
    public class AggregateSensorRecord : SensorRecord
    {
        public AggregateSensorRecord(IEnumerable<SensorRecord> records)
        {
            Records = records.ToList();
        }

        public IReadOnlyList<SensorRecord> Records { get; }
    }
}

namespace ISHAutomation.CommonResources.ActionManager.ActionProvider.Sensors
{
    /// <summary>The host's custom sensor definitions: CustomSensorDefinitions.xml beside this assembly.</summary>
    public static class CustomSensorXMLParser
    {
        private static readonly Lazy<SensorDefinitions> Definitions = new Lazy<SensorDefinitions>(() =>
        {
            string file = Path.Combine(Path.GetDirectoryName(typeof(CustomSensorXMLParser).Assembly.Location), "CustomSensorDefinitions.xml");
            using (var stream = File.OpenRead(file))
                return (SensorDefinitions)new XmlSerializer(typeof(SensorDefinitions)).Deserialize(stream);
        });

        public static SensorDefinitions SensorDefinitions => Definitions.Value;
    }

    public class SensorDefinitions
    {
        public CustomSensors CustomSensors { get; set; }
    }

    public class CustomSensors
    {
        [XmlElement("CustomSensor")]
        public CustomSensorDefinition[] CustomSensorsArray { get; set; }
    }

    public class CustomSensorDefinition
    {
        public string SensorID { get; set; }
        public string Name { get; set; }
    }
}
