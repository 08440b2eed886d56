// Stand-in for the sensor host's framework: the Win8 sensor bases that the plug-in's Win10 sensors
// extend, each doing InitDefault, Poll and the reading events for its sensor.
using System;
using System.Threading.Tasks;
using ISHAutomation.CommonResources;
using SensorViewer.Common.Enums;
using SensorViewer.Common.Utils;
using Windows.Devices.Sensors;
using WinRTActionProvider.Abstract;

namespace WinRTActionProvider.Sensors
{
    internal static class Records
    {
        internal static SensorRecord Make(WinRTSensor sensor, DateTimeOffset timestamp, string[] fields, string[] units, params double[] data) =>
            new SensorRecord
            {
                Data = data,
                Metadata = new[] { new Metadata(sensor.SensorType.ToString(), fields) { DataFieldUnits = units } },
                Sensor = new GeneralSensor(sensor.SensorType, sensor.SensorId) { Description = sensor.SensorType.ToString() },
                TimeStamp = timestamp.LocalDateTime,
                SystemTimeStamp = SensorViewerCommonUtils.GetHighPrecisionLocalTime()
            };

        /// <summary>The default sensor, looked up on the thread pool; a missing one fails the initialization.</summary>
        internal static async Task<T> Open<T>(Func<T> getDefault, string error) where T : class =>
            await Task.Run(getDefault).ConfigureAwait(false) ?? throw new WinRTApiException(WinRTFailureReason.SensorMissingFromSystem, error);

        internal static T Reading<T>(WinRTSensor sensor, T reading) where T : class =>
            reading ?? throw new WinRTApiException(WinRTFailureReason.GetReadingNullError, $"Sensor {sensor.SensorType} gave no reading.");
    }

    public abstract class WinRTAccelerometerBase : WinRTSensor
    {
        private static readonly string[] Fields = { "AccelerationX", "AccelerationY", "AccelerationZ" };
        private static readonly string[] Units = { "g", "g", "g" };

        protected abstract Accelerometer AccelerometerSensor { get; }
        protected abstract NewSensorDataReceived DataReceived { get; set; }

        protected override SensorRecord Poll(uint timeout) => Record(Records.Reading(this, AccelerometerSensor.GetCurrentReading()));

        public override bool StartEvent()
        {
            AccelerometerSensor.ReadingChanged += OnReadingChanged;
            return true;
        }

        public override bool StopEvent()
        {
            AccelerometerSensor.ReadingChanged -= OnReadingChanged;
            return true;
        }

        protected override void Clear() => DataReceived = null;

        private void OnReadingChanged(Accelerometer sender, AccelerometerReadingChangedEventArgs e) =>
            DataReceived?.Invoke(Record(e.Reading), null, SensorEventType.ReadingChanged);

        private SensorRecord Record(AccelerometerReading r) =>
            Records.Make(this, r.Timestamp, Fields, Units, r.AccelerationX, r.AccelerationY, r.AccelerationZ);
    }

    public abstract class WinRTOrientationBase : WinRTSensor
    {
        private static readonly string[] Fields = { "QuaternionW", "QuaternionX", "QuaternionY", "QuaternionZ" };
        private static readonly string[] Units = { "", "", "", "" };

        protected abstract OrientationSensor OrientationSensor { get; }
        protected abstract NewSensorDataReceived DataReceived { get; set; }

        protected override SensorRecord Poll(uint timeout) => Record(Records.Reading(this, OrientationSensor.GetCurrentReading()));

        public override bool StartEvent()
        {
            OrientationSensor.ReadingChanged += OnReadingChanged;
            return true;
        }

        public override bool StopEvent()
        {
            OrientationSensor.ReadingChanged -= OnReadingChanged;
            return true;
        }

        protected override void Clear() => DataReceived = null;

        private void OnReadingChanged(OrientationSensor sender, OrientationSensorReadingChangedEventArgs e) =>
            DataReceived?.Invoke(Record(e.Reading), null, SensorEventType.ReadingChanged);

        private SensorRecord Record(OrientationSensorReading r) =>
            Records.Make(this, r.Timestamp, Fields, Units, r.Quaternion.W, r.Quaternion.X, r.Quaternion.Y, r.Quaternion.Z);
    }

    public abstract class WinRTCompass : WinRTSensor
    {
        protected Compass _sensor;
        private NewSensorDataReceived _dataReceived;

        public override SensorType SensorType => SensorType.Compass;

        public override async Task InitDefault(uint timeout, NewSensorDataReceived newSensorDataHandler)
        {
            _dataReceived = newSensorDataHandler;
            _sensor = await Records.Open(() => Compass.GetDefault(), SensorInitFailedError()).ConfigureAwait(false);
        }

        protected abstract SensorRecord GetSensorRecord(CompassReading reading);

        protected override SensorRecord Poll(uint timeout) => GetSensorRecord(Records.Reading(this, _sensor.GetCurrentReading()));

        public override bool StartEvent()
        {
            _sensor.ReadingChanged += OnReadingChanged;
            return true;
        }

        public override bool StopEvent()
        {
            _sensor.ReadingChanged -= OnReadingChanged;
            return true;
        }

        protected override void Clear() => _dataReceived = null;

        private void OnReadingChanged(Compass sender, CompassReadingChangedEventArgs e) =>
            _dataReceived?.Invoke(GetSensorRecord(e.Reading), null, SensorEventType.ReadingChanged);
    }

    public abstract class WinRTGyrometer : WinRTSensor
    {
        private static readonly string[] Fields = { "AngularVelocityX", "AngularVelocityY", "AngularVelocityZ" };
        private static readonly string[] Units = { "degree/s", "degree/s", "degree/s" };

        protected Gyrometer _sensor;
        private NewSensorDataReceived _dataReceived;

        public override SensorType SensorType => SensorType.Gyrometer;

        public override async Task InitDefault(uint timeout, NewSensorDataReceived newSensorDataHandler)
        {
            _dataReceived = newSensorDataHandler;
            _sensor = await Records.Open(() => Gyrometer.GetDefault(), SensorInitFailedError()).ConfigureAwait(false);
        }

        protected override SensorRecord Poll(uint timeout) => Record(Records.Reading(this, _sensor.GetCurrentReading()));

        public override bool StartEvent()
        {
            _sensor.ReadingChanged += OnReadingChanged;
            return true;
        }

        public override bool StopEvent()
        {
            _sensor.ReadingChanged -= OnReadingChanged;
            return true;
        }

        protected override void Clear() => _dataReceived = null;

        private void OnReadingChanged(Gyrometer sender, GyrometerReadingChangedEventArgs e) =>
            _dataReceived?.Invoke(Record(e.Reading), null, SensorEventType.ReadingChanged);

        private SensorRecord Record(GyrometerReading r) =>
            Records.Make(this, r.Timestamp, Fields, Units, r.AngularVelocityX, r.AngularVelocityY, r.AngularVelocityZ);
    }

    public abstract class WinRTInclinometer : WinRTSensor
    {
        protected Inclinometer _sensor;
        protected NewSensorDataReceived _dataReceived;

        public override SensorType SensorType => SensorType.Inclinometer;

        public override async Task InitDefault(uint timeout, NewSensorDataReceived newSensorDataHandler)
        {
            _dataReceived = newSensorDataHandler;
            _sensor = await Records.Open(() => Inclinometer.GetDefault(), SensorInitFailedError()).ConfigureAwait(false);
        }

        protected abstract SensorRecord GetSensorRecord(InclinometerReading reading);

        protected override SensorRecord Poll(uint timeout) => GetSensorRecord(Records.Reading(this, _sensor.GetCurrentReading()));

        public override bool StartEvent()
        {
            _sensor.ReadingChanged += OnReadingChanged;
            return true;
        }

        public override bool StopEvent()
        {
            _sensor.ReadingChanged -= OnReadingChanged;
            return true;
        }

        protected override void Clear() => _dataReceived = null;

        private void OnReadingChanged(Inclinometer sender, InclinometerReadingChangedEventArgs e) =>
            _dataReceived?.Invoke(GetSensorRecord(e.Reading), null, SensorEventType.ReadingChanged);
    }

    public abstract class WinRTLightSensor : WinRTSensor
    {
        private static readonly string[] Fields = { "IlluminanceInLux" };
        private static readonly string[] Units = { "lux" };

        protected LightSensor _sensor;
        private NewSensorDataReceived _dataReceived;

        public override SensorType SensorType => SensorType.LightSensor;

        public override async Task InitDefault(uint timeout, NewSensorDataReceived newSensorDataHandler)
        {
            _dataReceived = newSensorDataHandler;
            _sensor = await Records.Open(() => LightSensor.GetDefault(), SensorInitFailedError()).ConfigureAwait(false);
        }

        protected override SensorRecord Poll(uint timeout) => Record(Records.Reading(this, _sensor.GetCurrentReading()));

        public override bool StartEvent()
        {
            _sensor.ReadingChanged += OnReadingChanged;
            return true;
        }

        public override bool StopEvent()
        {
            _sensor.ReadingChanged -= OnReadingChanged;
            return true;
        }

        protected override void Clear() => _dataReceived = null;

        private void OnReadingChanged(LightSensor sender, LightSensorReadingChangedEventArgs e) =>
            _dataReceived?.Invoke(Record(e.Reading), null, SensorEventType.ReadingChanged);

        private SensorRecord Record(LightSensorReading r) => Records.Make(this, r.Timestamp, Fields, Units, r.IlluminanceInLux);
    }
}
