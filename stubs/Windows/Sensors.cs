// Stand-in for the WinRT sensor API (Windows.Devices.Sensors): the sensors, their settings and
// readings come from the sensors file (see SensorFile.cs); a reading carries the file's values and
// the current time, and ReadingChanged fires at the report interval while subscribed.
using System;
using System.Collections.Generic;
using System.Linq;
using Windows.Foundation;
using Windows.Graphics.Display;

namespace Windows.Devices.Sensors
{
    public enum AccelerometerReadingType { Standard, Linear, Gravity }
    public enum SensorReadingType { Absolute, Relative }
    public enum SensorOptimizationGoal { Precision, PowerEfficiency }
    public enum MagnetometerAccuracy { Unknown, Unreliable, Approximate, High }
    public enum ActivityType { Unknown, Idle, Stationary, Fidgeting, Walking, Running, InVehicle, Biking }
    public enum ActivitySensorReadingConfidence { High, Low }
    public enum PedometerStepKind { Unknown, Walking, Running }
    public enum SimpleOrientation { NotRotated, Rotated90DegreesCounterclockwise, Rotated180DegreesCounterclockwise, Rotated270DegreesCounterclockwise, Faceup, Facedown }

    /// <summary>The subscribers of one sensor's reading event, raised by the sensor's timer.</summary>
    internal class ReadingEvent<TSender, TArgs>
    {
        private TypedEventHandler<TSender, TArgs> _handlers;
        private Func<TArgs> _args;

        /// <summary>Adding hands on the reading factory; removing keeps it. Once removed, a handler gets no more readings.</summary>
        internal void Change(SensorCore core, TypedEventHandler<TSender, TArgs> handler, bool add, TSender sender, Func<TArgs> args)
        {
            lock (this)
            {
                _handlers = add ? _handlers + handler : _handlers - handler;
                _args = add ? args : _args;
            }
            core.Watch(_handlers != null, () =>
            {
                lock (this)
                {
                    TArgs e = core.Section.HasReading && _handlers != null ? _args() : default(TArgs);
                    if (e != null)
                        _handlers.Invoke(sender, e);
                }
            });
        }
    }

    /// <summary>
    /// WinRT readings share no such base class; here it only stamps the Timestamp that every
    /// reading carries.
    /// </summary>
    public abstract class SensorReading
    {
        internal SensorReading(SensorCore core)
        {
            // Stamped when this object is built, so each reading or event gets the current time,
            // whereas a real WinRT reading carries the time the sensor took the sample.
            Timestamp = DateTimeOffset.Now;
        }

        public DateTimeOffset Timestamp { get; }
    }

    public sealed class Accelerometer
    {
        private readonly SensorCore _core;
        private readonly ReadingEvent<Accelerometer, AccelerometerReadingChangedEventArgs> _readingChanged = new ReadingEvent<Accelerometer, AccelerometerReadingChangedEventArgs>();
        private Accelerometer(SensorCore core) { _core = core; }

        public static Accelerometer GetDefault() => GetDefault(AccelerometerReadingType.Standard);
        public static Accelerometer GetDefault(AccelerometerReadingType readingType) =>
            SensorCore.Open(readingType == AccelerometerReadingType.Standard ? "Accelerometer" : "Accelerometer:" + readingType, c => new Accelerometer(c));

        public string DeviceId => _core.DeviceId;
        public uint MinimumReportInterval => _core.MinimumReportInterval;
        public uint MaxBatchSize => _core.MaxBatchSize;
        public uint ReportInterval { get => _core.ReportInterval; set => _core.ReportInterval = value; }
        /// <summary>
        /// Stored but never used here, whereas the real accelerometer batches its readings up to
        /// this latency.
        /// </summary>
        public uint ReportLatency { get => _core.ReportLatency; set => _core.ReportLatency = value; }
        /// <summary>
        /// Stored but never applied: readings keep the file's axes, whereas WinRT rotates them to
        /// match the given display orientation.
        /// </summary>
        public DisplayOrientations ReadingTransform { get => _core.ReadingTransform; set => _core.ReadingTransform = value; }
        /// <summary>
        /// The values are read once, from the file as it was when this sensor was opened, so every
        /// reading repeats them; a real sensor's readings follow the device.
        /// </summary>
        public AccelerometerReading GetCurrentReading() => _core.Section.HasReading ? new AccelerometerReading(_core) : null;

        /// <summary>
        /// The real accelerometer also offers a Shaken event, which this one lacks.
        /// </summary>
        public event TypedEventHandler<Accelerometer, AccelerometerReadingChangedEventArgs> ReadingChanged
        {
            add => _readingChanged.Change(_core, value, true, this, () => new AccelerometerReadingChangedEventArgs(GetCurrentReading()));
            remove => _readingChanged.Change(_core, value, false, this, null);
        }
    }

    public sealed class AccelerometerReading : SensorReading
    {
        internal AccelerometerReading(SensorCore c) : base(c)
        {
            AccelerationX = c.Section.Number("AccelerationX");
            AccelerationY = c.Section.Number("AccelerationY");
            AccelerationZ = c.Section.Number("AccelerationZ");
        }

        public double AccelerationX { get; }
        public double AccelerationY { get; }
        public double AccelerationZ { get; }
    }

    public sealed class AccelerometerReadingChangedEventArgs
    {
        internal AccelerometerReadingChangedEventArgs(AccelerometerReading reading) { Reading = reading; }
        public AccelerometerReading Reading { get; }
    }

    public sealed class Compass
    {
        private readonly SensorCore _core;
        private readonly ReadingEvent<Compass, CompassReadingChangedEventArgs> _readingChanged = new ReadingEvent<Compass, CompassReadingChangedEventArgs>();
        private Compass(SensorCore core) { _core = core; }

        public static Compass GetDefault() => SensorCore.Open("Compass", c => new Compass(c));

        public string DeviceId => _core.DeviceId;
        public uint MinimumReportInterval => _core.MinimumReportInterval;
        public uint ReportInterval { get => _core.ReportInterval; set => _core.ReportInterval = value; }
        public DisplayOrientations ReadingTransform { get => _core.ReadingTransform; set => _core.ReadingTransform = value; }
        public CompassReading GetCurrentReading() => _core.Section.HasReading ? new CompassReading(_core) : null;

        public event TypedEventHandler<Compass, CompassReadingChangedEventArgs> ReadingChanged
        {
            add => _readingChanged.Change(_core, value, true, this, () => new CompassReadingChangedEventArgs(GetCurrentReading()));
            remove => _readingChanged.Change(_core, value, false, this, null);
        }
    }

    public sealed class CompassReading : SensorReading
    {
        internal CompassReading(SensorCore c) : base(c)
        {
            HeadingMagneticNorth = c.Section.Number("HeadingMagneticNorth");
            HeadingTrueNorth = c.Section.Values.ContainsKey("HeadingTrueNorth") ? c.Section.Number("HeadingTrueNorth") : (double?)null;
            HeadingAccuracy = c.Section.Enum<MagnetometerAccuracy>("HeadingAccuracy");
        }

        public double HeadingMagneticNorth { get; }
        public double? HeadingTrueNorth { get; }
        public MagnetometerAccuracy HeadingAccuracy { get; }
    }

    public sealed class CompassReadingChangedEventArgs
    {
        internal CompassReadingChangedEventArgs(CompassReading reading) { Reading = reading; }
        public CompassReading Reading { get; }
    }

    public sealed class Gyrometer
    {
        private readonly SensorCore _core;
        private readonly ReadingEvent<Gyrometer, GyrometerReadingChangedEventArgs> _readingChanged = new ReadingEvent<Gyrometer, GyrometerReadingChangedEventArgs>();
        private Gyrometer(SensorCore core) { _core = core; }

        public static Gyrometer GetDefault() => SensorCore.Open("Gyrometer", c => new Gyrometer(c));

        public string DeviceId => _core.DeviceId;
        public uint MinimumReportInterval => _core.MinimumReportInterval;
        public uint ReportInterval { get => _core.ReportInterval; set => _core.ReportInterval = value; }
        public DisplayOrientations ReadingTransform { get => _core.ReadingTransform; set => _core.ReadingTransform = value; }
        public GyrometerReading GetCurrentReading() => _core.Section.HasReading ? new GyrometerReading(_core) : null;

        public event TypedEventHandler<Gyrometer, GyrometerReadingChangedEventArgs> ReadingChanged
        {
            add => _readingChanged.Change(_core, value, true, this, () => new GyrometerReadingChangedEventArgs(GetCurrentReading()));
            remove => _readingChanged.Change(_core, value, false, this, null);
        }
    }

    public sealed class GyrometerReading : SensorReading
    {
        internal GyrometerReading(SensorCore c) : base(c)
        {
            AngularVelocityX = c.Section.Number("AngularVelocityX");
            AngularVelocityY = c.Section.Number("AngularVelocityY");
            AngularVelocityZ = c.Section.Number("AngularVelocityZ");
        }

        public double AngularVelocityX { get; }
        public double AngularVelocityY { get; }
        public double AngularVelocityZ { get; }
    }

    public sealed class GyrometerReadingChangedEventArgs
    {
        internal GyrometerReadingChangedEventArgs(GyrometerReading reading) { Reading = reading; }
        public GyrometerReading Reading { get; }
    }

    public sealed class Inclinometer
    {
        private readonly SensorCore _core;
        private readonly ReadingEvent<Inclinometer, InclinometerReadingChangedEventArgs> _readingChanged = new ReadingEvent<Inclinometer, InclinometerReadingChangedEventArgs>();
        private Inclinometer(SensorCore core, SensorReadingType readingType) { _core = core; ReadingType = readingType; }

        public static Inclinometer GetDefault() => SensorCore.Open("Inclinometer", c => new Inclinometer(c, SensorReadingType.Absolute));
        public static Inclinometer GetDefaultForRelativeReadings() =>
            SensorCore.Open("Inclinometer:Relative", c => new Inclinometer(c, SensorReadingType.Relative));

        public string DeviceId => _core.DeviceId;
        public uint MinimumReportInterval => _core.MinimumReportInterval;
        public uint ReportInterval { get => _core.ReportInterval; set => _core.ReportInterval = value; }
        public DisplayOrientations ReadingTransform { get => _core.ReadingTransform; set => _core.ReadingTransform = value; }
        public SensorReadingType ReadingType { get; }
        public InclinometerReading GetCurrentReading() => _core.Section.HasReading ? new InclinometerReading(_core) : null;

        public event TypedEventHandler<Inclinometer, InclinometerReadingChangedEventArgs> ReadingChanged
        {
            add => _readingChanged.Change(_core, value, true, this, () => new InclinometerReadingChangedEventArgs(GetCurrentReading()));
            remove => _readingChanged.Change(_core, value, false, this, null);
        }
    }

    public sealed class InclinometerReading : SensorReading
    {
        internal InclinometerReading(SensorCore c) : base(c)
        {
            PitchDegrees = (float)c.Section.Number("PitchDegrees");
            RollDegrees = (float)c.Section.Number("RollDegrees");
            YawDegrees = (float)c.Section.Number("YawDegrees");
            YawAccuracy = c.Section.Enum<MagnetometerAccuracy>("YawAccuracy");
        }

        public float PitchDegrees { get; }
        public float RollDegrees { get; }
        public float YawDegrees { get; }
        public MagnetometerAccuracy YawAccuracy { get; }
    }

    public sealed class InclinometerReadingChangedEventArgs
    {
        internal InclinometerReadingChangedEventArgs(InclinometerReading reading) { Reading = reading; }
        public InclinometerReading Reading { get; }
    }

    public sealed class LightSensor
    {
        private readonly SensorCore _core;
        private readonly ReadingEvent<LightSensor, LightSensorReadingChangedEventArgs> _readingChanged = new ReadingEvent<LightSensor, LightSensorReadingChangedEventArgs>();
        private LightSensor(SensorCore core) { _core = core; }

        public static LightSensor GetDefault() => SensorCore.Open("LightSensor", c => new LightSensor(c));

        public string DeviceId => _core.DeviceId;
        public uint MinimumReportInterval => _core.MinimumReportInterval;
        public uint ReportInterval { get => _core.ReportInterval; set => _core.ReportInterval = value; }
        public LightSensorReading GetCurrentReading() => _core.Section.HasReading ? new LightSensorReading(_core) : null;

        public event TypedEventHandler<LightSensor, LightSensorReadingChangedEventArgs> ReadingChanged
        {
            add => _readingChanged.Change(_core, value, true, this, () => new LightSensorReadingChangedEventArgs(GetCurrentReading()));
            remove => _readingChanged.Change(_core, value, false, this, null);
        }
    }

    public sealed class LightSensorReading : SensorReading
    {
        internal LightSensorReading(SensorCore c) : base(c)
        {
            IlluminanceInLux = (float)c.Section.Number("IlluminanceInLux");
        }

        public float IlluminanceInLux { get; }
    }

    public sealed class LightSensorReadingChangedEventArgs
    {
        internal LightSensorReadingChangedEventArgs(LightSensorReading reading) { Reading = reading; }
        public LightSensorReading Reading { get; }
    }

    public sealed class OrientationSensor
    {
        private readonly SensorCore _core;
        private readonly ReadingEvent<OrientationSensor, OrientationSensorReadingChangedEventArgs> _readingChanged = new ReadingEvent<OrientationSensor, OrientationSensorReadingChangedEventArgs>();
        private OrientationSensor(SensorCore core, SensorReadingType readingType) { _core = core; ReadingType = readingType; }

        public static OrientationSensor GetDefault() => GetDefault(SensorReadingType.Absolute, SensorOptimizationGoal.Precision);
        public static OrientationSensor GetDefaultForRelativeReadings() => GetDefault(SensorReadingType.Relative, SensorOptimizationGoal.Precision);

        /// <summary>An absolute sensor for power efficiency is the file's "OrientationSensor:Geomagnetic" (it needs no gyrometer).</summary>
        public static OrientationSensor GetDefault(SensorReadingType readingType, SensorOptimizationGoal optimizationGoal) =>
            SensorCore.Open(readingType == SensorReadingType.Relative ? "OrientationSensor:Relative"
                : optimizationGoal == SensorOptimizationGoal.PowerEfficiency ? "OrientationSensor:Geomagnetic" : "OrientationSensor",
                c => new OrientationSensor(c, readingType));

        public string DeviceId => _core.DeviceId;
        public uint MinimumReportInterval => _core.MinimumReportInterval;
        public uint ReportInterval { get => _core.ReportInterval; set => _core.ReportInterval = value; }
        public DisplayOrientations ReadingTransform { get => _core.ReadingTransform; set => _core.ReadingTransform = value; }
        public SensorReadingType ReadingType { get; }
        public OrientationSensorReading GetCurrentReading() => _core.Section.HasReading ? new OrientationSensorReading(_core) : null;

        public event TypedEventHandler<OrientationSensor, OrientationSensorReadingChangedEventArgs> ReadingChanged
        {
            add => _readingChanged.Change(_core, value, true, this, () => new OrientationSensorReadingChangedEventArgs(GetCurrentReading()));
            remove => _readingChanged.Change(_core, value, false, this, null);
        }
    }

    public sealed class SensorQuaternion
    {
        internal SensorQuaternion(SensorSection s)
        {
            W = (float)s.Number("W");
            X = (float)s.Number("X");
            Y = (float)s.Number("Y");
            Z = (float)s.Number("Z");
        }

        public float W { get; }
        public float X { get; }
        public float Y { get; }
        public float Z { get; }
    }

    public sealed class OrientationSensorReading : SensorReading
    {
        /// <summary>
        /// Only the quaternion is given here, whereas the real reading also carries RotationMatrix
        /// and YawAccuracy.
        /// </summary>
        internal OrientationSensorReading(SensorCore c) : base(c)
        {
            Quaternion = new SensorQuaternion(c.Section);
        }

        public SensorQuaternion Quaternion { get; }
    }

    public sealed class OrientationSensorReadingChangedEventArgs
    {
        internal OrientationSensorReadingChangedEventArgs(OrientationSensorReading reading) { Reading = reading; }
        public OrientationSensorReading Reading { get; }
    }

    public sealed class SimpleOrientationSensor
    {
        private readonly SensorCore _core;
        private readonly ReadingEvent<SimpleOrientationSensor, SimpleOrientationSensorOrientationChangedEventArgs> _orientationChanged = new ReadingEvent<SimpleOrientationSensor, SimpleOrientationSensorOrientationChangedEventArgs>();
        private SimpleOrientationSensor(SensorCore core) { _core = core; }

        public static SimpleOrientationSensor GetDefault() => SensorCore.Open("SimpleOrientationSensor", c => new SimpleOrientationSensor(c));

        public string DeviceId => _core.DeviceId;
        public DisplayOrientations ReadingTransform { get => _core.ReadingTransform; set => _core.ReadingTransform = value; }
        public SimpleOrientation GetCurrentOrientation() => _core.Section.Enum<SimpleOrientation>("Orientation");

        /// <summary>Raised with the current orientation every MinimumReportInterval while subscribed.</summary>
        public event TypedEventHandler<SimpleOrientationSensor, SimpleOrientationSensorOrientationChangedEventArgs> OrientationChanged
        {
            // Fires on every timer tick even when the orientation has not changed, whereas the
            // real sensor raises OrientationChanged only when the orientation changes.
            add => _orientationChanged.Change(_core, value, true, this, () => new SimpleOrientationSensorOrientationChangedEventArgs(GetCurrentOrientation(), DateTimeOffset.Now));
            remove => _orientationChanged.Change(_core, value, false, this, null);
        }
    }

    public sealed class SimpleOrientationSensorOrientationChangedEventArgs
    {
        internal SimpleOrientationSensorOrientationChangedEventArgs(SimpleOrientation orientation, DateTimeOffset timestamp)
        {
            Orientation = orientation;
            Timestamp = timestamp;
        }

        public SimpleOrientation Orientation { get; }
        public DateTimeOffset Timestamp { get; }
    }

    public sealed class Magnetometer
    {
        private readonly SensorCore _core;
        private readonly ReadingEvent<Magnetometer, MagnetometerReadingChangedEventArgs> _readingChanged = new ReadingEvent<Magnetometer, MagnetometerReadingChangedEventArgs>();
        private Magnetometer(SensorCore core) { _core = core; }

        public static Magnetometer GetDefault() => SensorCore.Open("Magnetometer", c => new Magnetometer(c));

        public string DeviceId => _core.DeviceId;
        public uint MinimumReportInterval => _core.MinimumReportInterval;
        public uint ReportInterval { get => _core.ReportInterval; set => _core.ReportInterval = value; }
        public DisplayOrientations ReadingTransform { get => _core.ReadingTransform; set => _core.ReadingTransform = value; }
        public MagnetometerReading GetCurrentReading() => _core.Section.HasReading ? new MagnetometerReading(_core) : null;

        public event TypedEventHandler<Magnetometer, MagnetometerReadingChangedEventArgs> ReadingChanged
        {
            add => _readingChanged.Change(_core, value, true, this, () => new MagnetometerReadingChangedEventArgs(GetCurrentReading()));
            remove => _readingChanged.Change(_core, value, false, this, null);
        }
    }

    public sealed class MagnetometerReading : SensorReading
    {
        internal MagnetometerReading(SensorCore c) : base(c)
        {
            MagneticFieldX = (float)c.Section.Number("MagneticFieldX");
            MagneticFieldY = (float)c.Section.Number("MagneticFieldY");
            MagneticFieldZ = (float)c.Section.Number("MagneticFieldZ");
            DirectionalAccuracy = c.Section.Enum<MagnetometerAccuracy>("DirectionalAccuracy");
        }

        public float MagneticFieldX { get; }
        public float MagneticFieldY { get; }
        public float MagneticFieldZ { get; }
        public MagnetometerAccuracy DirectionalAccuracy { get; }
    }

    public sealed class MagnetometerReadingChangedEventArgs
    {
        internal MagnetometerReadingChangedEventArgs(MagnetometerReading reading) { Reading = reading; }
        public MagnetometerReading Reading { get; }
    }

    public sealed class Altimeter
    {
        private readonly SensorCore _core;
        private readonly ReadingEvent<Altimeter, AltimeterReadingChangedEventArgs> _readingChanged = new ReadingEvent<Altimeter, AltimeterReadingChangedEventArgs>();
        private Altimeter(SensorCore core) { _core = core; }

        public static Altimeter GetDefault() => SensorCore.Open("Altimeter", c => new Altimeter(c));

        public string DeviceId => _core.DeviceId;
        public uint MinimumReportInterval => _core.MinimumReportInterval;
        public uint ReportInterval { get => _core.ReportInterval; set => _core.ReportInterval = value; }
        public AltimeterReading GetCurrentReading() => _core.Section.HasReading ? new AltimeterReading(_core) : null;

        public event TypedEventHandler<Altimeter, AltimeterReadingChangedEventArgs> ReadingChanged
        {
            add => _readingChanged.Change(_core, value, true, this, () => new AltimeterReadingChangedEventArgs(GetCurrentReading()));
            remove => _readingChanged.Change(_core, value, false, this, null);
        }
    }

    public sealed class AltimeterReading : SensorReading
    {
        internal AltimeterReading(SensorCore c) : base(c)
        {
            AltitudeChangeInMeters = c.Section.Number("AltitudeChangeInMeters");
        }

        public double AltitudeChangeInMeters { get; }
    }

    public sealed class AltimeterReadingChangedEventArgs
    {
        internal AltimeterReadingChangedEventArgs(AltimeterReading reading) { Reading = reading; }
        public AltimeterReading Reading { get; }
    }

    public sealed class Barometer
    {
        private readonly SensorCore _core;
        private readonly ReadingEvent<Barometer, BarometerReadingChangedEventArgs> _readingChanged = new ReadingEvent<Barometer, BarometerReadingChangedEventArgs>();
        private Barometer(SensorCore core) { _core = core; }

        public static Barometer GetDefault() => SensorCore.Open("Barometer", c => new Barometer(c));

        public string DeviceId => _core.DeviceId;
        public uint MinimumReportInterval => _core.MinimumReportInterval;
        public uint ReportInterval { get => _core.ReportInterval; set => _core.ReportInterval = value; }
        public BarometerReading GetCurrentReading() => _core.Section.HasReading ? new BarometerReading(_core) : null;

        public event TypedEventHandler<Barometer, BarometerReadingChangedEventArgs> ReadingChanged
        {
            add => _readingChanged.Change(_core, value, true, this, () => new BarometerReadingChangedEventArgs(GetCurrentReading()));
            remove => _readingChanged.Change(_core, value, false, this, null);
        }
    }

    public sealed class BarometerReading : SensorReading
    {
        internal BarometerReading(SensorCore c) : base(c)
        {
            StationPressureInHectopascals = c.Section.Number("StationPressureInHectopascals");
        }

        public double StationPressureInHectopascals { get; }
    }

    public sealed class BarometerReadingChangedEventArgs
    {
        internal BarometerReadingChangedEventArgs(BarometerReading reading) { Reading = reading; }
        public BarometerReading Reading { get; }
    }

    public sealed class ActivitySensor
    {
        private readonly SensorCore _core;
        private readonly ReadingEvent<ActivitySensor, ActivitySensorReadingChangedEventArgs> _readingChanged = new ReadingEvent<ActivitySensor, ActivitySensorReadingChangedEventArgs>();
        private ActivitySensor(SensorCore core) { _core = core; }

        public static IAsyncOperation<ActivitySensor> GetDefaultAsync() =>
            new AsyncOperation<ActivitySensor>(() => SensorCore.Open("ActivitySensor", c => new ActivitySensor(c)));

        public string DeviceId => _core.DeviceId;
        public uint MinimumReportInterval => _core.MinimumReportInterval;
        public double PowerInMilliwatts => _core.Section.Number("PowerInMilliwatts");
        public IList<ActivityType> SubscribedActivities { get; } = new List<ActivityType>();

        public IReadOnlyList<ActivityType> SupportedActivities =>
            _core.Section.Text("SupportedActivities").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(a => (ActivityType)Enum.Parse(typeof(ActivityType), a.Trim(), true)).ToList();

        public IAsyncOperation<ActivitySensorReading> GetCurrentReadingAsync() =>
            new AsyncOperation<ActivitySensorReading>(() => _core.Section.HasReading ? new ActivitySensorReading(_core) : null);

        /// <summary>Raised while subscribed, when the reading's activity is one of the subscribed activities.</summary>
        public event TypedEventHandler<ActivitySensor, ActivitySensorReadingChangedEventArgs> ReadingChanged
        {
            // Fires on every tick while the file's activity is in SubscribedActivities, even if it
            // hasn't changed, whereas the real sensor reports a change of activity; an empty
            // SubscribedActivities list means no event at all here.
            add => _readingChanged.Change(_core, value, true, this, () =>
                SubscribedActivities.Contains(_core.Section.Enum<ActivityType>("Activity")) ? new ActivitySensorReadingChangedEventArgs(new ActivitySensorReading(_core)) : null);
            remove => _readingChanged.Change(_core, value, false, this, null);
        }
    }

    public sealed class ActivitySensorReading : SensorReading
    {
        internal ActivitySensorReading(SensorCore c) : base(c)
        {
            Activity = c.Section.Enum<ActivityType>("Activity");
            Confidence = c.Section.Enum<ActivitySensorReadingConfidence>("Confidence");
        }

        public ActivityType Activity { get; }
        public ActivitySensorReadingConfidence Confidence { get; }
    }

    public sealed class ActivitySensorReadingChangedEventArgs
    {
        internal ActivitySensorReadingChangedEventArgs(ActivitySensorReading reading) { Reading = reading; }
        public ActivitySensorReading Reading { get; }
    }

    /// <summary>Its readings are given per step kind: "Walking.CumulativeSteps", "Walking.CumulativeStepsDuration" (ms).</summary>
    public sealed class Pedometer
    {
        private readonly SensorCore _core;
        private readonly ReadingEvent<Pedometer, PedometerReadingChangedEventArgs> _readingChanged = new ReadingEvent<Pedometer, PedometerReadingChangedEventArgs>();
        private Pedometer(SensorCore core) { _core = core; }

        public static IAsyncOperation<Pedometer> GetDefaultAsync() =>
            new AsyncOperation<Pedometer>(() => SensorCore.Open("Pedometer", c => new Pedometer(c)));

        public string DeviceId => _core.DeviceId;
        public uint MinimumReportInterval => _core.MinimumReportInterval;
        public double PowerInMilliwatts => _core.Section.Number("PowerInMilliwatts");
        public uint ReportInterval { get => _core.ReportInterval; set => _core.ReportInterval = value; }

        public IReadOnlyDictionary<PedometerStepKind, PedometerReading> GetCurrentReadings() =>
            Enum.GetValues(typeof(PedometerStepKind)).Cast<PedometerStepKind>()
                .Where(kind => _core.Section.Values.ContainsKey(kind + ".CumulativeSteps"))
                .ToDictionary(kind => kind, kind => new PedometerReading(_core, kind));

        /// <summary>Raised with the reading of the first step kind the file gives.</summary>
        public event TypedEventHandler<Pedometer, PedometerReadingChangedEventArgs> ReadingChanged
        {
            // Gives at most one reading per tick: the first kind in the enum's order (Unknown,
            // Walking, Running) with a CumulativeSteps value, not in the file's order; the real
            // pedometer reports readings as a step kind's counts change.
            add => _readingChanged.Change(_core, value, true, this, () =>
                GetCurrentReadings().Values.Select(r => new PedometerReadingChangedEventArgs(r)).FirstOrDefault());
            remove => _readingChanged.Change(_core, value, false, this, null);
        }
    }

    public sealed class PedometerReading : SensorReading
    {
        internal PedometerReading(SensorCore c, PedometerStepKind kind) : base(c)
        {
            StepKind = kind;
            CumulativeSteps = (int)c.Section.Number(kind + ".CumulativeSteps");
            CumulativeStepsDuration = TimeSpan.FromMilliseconds(c.Section.Number(kind + ".CumulativeStepsDuration"));
        }

        public PedometerStepKind StepKind { get; }
        public int CumulativeSteps { get; }
        public TimeSpan CumulativeStepsDuration { get; }
    }

    public sealed class PedometerReadingChangedEventArgs
    {
        internal PedometerReadingChangedEventArgs(PedometerReading reading) { Reading = reading; }
        public PedometerReading Reading { get; }
    }

    /// <summary>A device: found through a device watcher with GetDeviceSelector(), opened with FromId.</summary>
    public sealed class ProximitySensor
    {
        internal const string InterfaceClass = "{5220dae9-3068-4bda-9ce3-f1e3c8a09cce}";

        private readonly SensorCore _core;
        private readonly ReadingEvent<ProximitySensor, ProximitySensorReadingChangedEventArgs> _readingChanged = new ReadingEvent<ProximitySensor, ProximitySensorReadingChangedEventArgs>();
        private ProximitySensor(SensorCore core) { _core = core; }

        public static string GetDeviceSelector() =>
            "System.Devices.InterfaceClassGuid:=\"" + InterfaceClass + "\" AND System.Devices.InterfaceEnabled:=System.StructuredQueryType.Boolean#True";

        public static ProximitySensor FromId(string sensorId)
        {
            SensorSection section = Enumeration.DeviceInformation.Find(sensorId);
            return section != null && section.Type == "ProximitySensor" ? new ProximitySensor(new SensorCore(section)) : null;
        }

        /// <summary>
        /// The real proximity sensor also has MaxDistanceInMillimeters, MinDistanceInMillimeters
        /// and CreateDisplayOnOffController, which this one lacks.
        /// </summary>
        public string DeviceId => _core.DeviceId;
        public ProximitySensorReading GetCurrentReading() => _core.Section.HasReading ? new ProximitySensorReading(_core) : null;

        public event TypedEventHandler<ProximitySensor, ProximitySensorReadingChangedEventArgs> ReadingChanged
        {
            add => _readingChanged.Change(_core, value, true, this, () => new ProximitySensorReadingChangedEventArgs(GetCurrentReading()));
            remove => _readingChanged.Change(_core, value, false, this, null);
        }
    }

    public sealed class ProximitySensorReading : SensorReading
    {
        internal ProximitySensorReading(SensorCore c) : base(c)
        {
            IsDetected = string.Equals(c.Section.Text("IsDetected"), "true", StringComparison.OrdinalIgnoreCase);
            DistanceInMillimeters = c.Section.Values.ContainsKey("DistanceInMillimeters") ? (uint)c.Section.Number("DistanceInMillimeters") : (uint?)null;
        }

        public bool IsDetected { get; }
        public uint? DistanceInMillimeters { get; }
    }

    public sealed class ProximitySensorReadingChangedEventArgs
    {
        internal ProximitySensorReadingChangedEventArgs(ProximitySensorReading reading) { Reading = reading; }
        public ProximitySensorReading Reading { get; }
    }
}
