// Stand-in for the sensor host's framework, WinRTActionProvider: the sensor and data provider bases
// that the plug-in derives from, and the host's calls on them (StartDiscovery, GetReading, Disconnect,
// SensorDataReceived).
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ISHAutomation.CommonResources;
using log4net;
using SensorViewer.Common.Enums;
using SensorViewer.Common.PropertiesViewModels;
using Windows.Foundation;

namespace WinRTActionProvider
{
    public enum WinRTFailureReason
    {
        OtherReason,
        TimeOut,
        InvalidOperation,
        WrongParameter,
        InvalidPropertyValue,
        InvalidSensorProperty,
        PropertyNotExists,
        PropertyDoestNotExist,
        PropertyNotSupported,
        GetPropertyFailed,
        SetPropertyFailed,
        GetDataFailed,
        GetReadingNullError,
        ReadingIsNull,
        SensorReadingEmpty,
        SensorInitFailed,
        SensorNotInitiated,
        SensorNotFoundOrInit,
        SensorMissingFromSystem,
        DefaultInitFailed,
    }

    public enum ReadOnlySensorProperty
    {
        Id,
        Identifier,
        SensorId,
        DeviceId,
        DeviceID,
        DeviceType,
        MinimumReportInterval,
        MaxBatchSize,
        PowerInMilliwatts,
        HardwarePower,
        SupportedActivities,
        SubscribedActivities,
    }

    public class WinRTApiException : Exception
    {
        public WinRTApiException(WinRTFailureReason reason, string message, Exception innerException = null)
            : base(message, innerException)
        {
            Reason = reason;
        }

        public WinRTFailureReason Reason { get; }
    }

    public class SensorInitializationException : Exception
    {
        public SensorInitializationException(GeneralSensor sensor, string message, Exception innerException)
            : base(message, innerException)
        {
            Sensor = sensor;
        }

        public GeneralSensor Sensor { get; }
    }
}

namespace WinRTActionProvider.Abstract
{
    public delegate void NewSensorDataReceived(SensorRecord record, Exception exception, SensorEventType eventType);

    /// <summary>What a plug-in reports for each sensor it tried: the sensor found, or why it failed.</summary>
    public class GeneralSensorAsyncInitResult
    {
        public GeneralSensorAsyncInitResult(SensorInitializationException exception)
        {
            Exception = exception;
        }

        public GeneralSensorAsyncInitResult(KeyValuePair<GeneralSensor, WinRTSensor> sensor)
        {
            Sensor = sensor;
        }

        public SensorInitializationException Exception { get; }
        public KeyValuePair<GeneralSensor, WinRTSensor> Sensor { get; }
    }

    public abstract class WinRTSensor
    {
        public int SensorId { get; set; }
        public abstract SensorType SensorType { get; }
        public virtual bool IsPollingEnable => true;

        public abstract Task InitDefault(uint timeout, NewSensorDataReceived newSensorDataHandler);
        public abstract IEnumerable<PropertyViewModel> GetAllProperties(WinRTSensorDataProvider api, GeneralSensor generalSensor);
        public abstract object GetProperty(ReadWriteSensorProperty property);
        public abstract void SetProperty(ReadWriteSensorProperty property, object value);
        protected abstract SensorRecord Poll(uint timeout);
        public abstract bool StartEvent();
        public abstract bool StopEvent();
        protected abstract void Clear();

        /// <summary>The host polls a sensor: its record, or null when it answers through the data handler.</summary>
        public SensorRecord GetReading(uint timeout) => Poll(timeout);

        /// <summary>The host leaves the sensor: its events stop and its data is cleared.</summary>
        public void Disconnect()
        {
            StopEvent();
            Clear();
        }

        protected PropertyViewModel GetSafelyReadOnlyProperty(ReadOnlySensorProperty property, Func<string> value)
        {
            try
            {
                return new ReadOnlyPropertyViewModel(property.ToString(), value(), null);
            }
            catch (Exception e)
            {
                return new ReadOnlyPropertyViewModel(property.ToString(), null, e);
            }
        }

        protected PropertyViewModel GetSafelyReadWriteProperty(ReadWriteSensorProperty property, Func<object> value,
            WinRTSensorDataProvider api, GeneralSensor generalSensor)
        {
            object current;
            try
            {
                current = value();
            }
            catch (Exception e)
            {
                return api.GetCorrespondingReadWriteProperty(property, null, generalSensor, e);
            }
            return api.GetCorrespondingReadWriteProperty(property, current, generalSensor);
        }

        /// <summary>Waits for the operation at most timeout ms; TimeoutException when it takes longer.</summary>
        protected async Task<T> GetSensorWithTimeout<T>(IAsyncOperation<T> operation, uint timeout)
        {
            var result = new TaskCompletionSource<T>();
            operation.Completed = (info, status) =>
            {
                try
                {
                    result.TrySetResult(info.GetResults());
                }
                catch (Exception e)
                {
                    result.TrySetException(e);
                }
            };
            if (await Task.WhenAny(result.Task, Task.Delay((int)timeout)).ConfigureAwait(false) != result.Task)
                throw new TimeoutException($"Sensor {SensorType} did not answer within {timeout} ms.");
            return await result.Task.ConfigureAwait(false);
        }

        protected string SensorInitFailedError() => $"Sensor {SensorType} could not be initialized.";
        protected string PropertyNotExistsErrorMessage(string property) => $"Sensor {SensorType} has no property {property}.";
        protected string InvalidPropertyValueErrorMessage(ReadWriteSensorProperty property, object value) =>
            $"Value '{value}' is not valid for property {property} of sensor {SensorType}.";
        protected string GetReadingNullError() => $"Sensor {SensorType} gave no reading.";
        protected string GetReadingEmptyError() => $"Sensor {SensorType} gave an empty reading.";
    }

    public abstract class WinRTSensorDataProvider
    {
        private const uint InitTimeoutMs = 10000;
        private int _lastSensorId;

        protected ILog Logger { get; } = LogManager.GetLogger(typeof(WinRTSensorDataProvider));

        /// <summary>The readings of every sensor, for the host.</summary>
        public event NewSensorDataReceived SensorDataReceived;

        protected abstract Task[] InitializeListOfSupportedSensors(Action<GeneralSensorAsyncInitResult> newSensorEvent);

        public abstract PropertyViewModel GetCorrespondingReadWriteProperty(ReadWriteSensorProperty propertyType,
            object property, GeneralSensor generalSensor, Exception ex = null);

        /// <summary>The host starts discovery: every sensor tried is reported to newSensorEvent before this returns.</summary>
        public void StartDiscovery(Action<GeneralSensorAsyncInitResult> newSensorEvent)
        {
            Task.WaitAll(InitializeListOfSupportedSensors(newSensorEvent));
        }

        protected async Task InitializeSensor(WinRTSensor sensor, Action<GeneralSensorAsyncInitResult> newSensorEvent)
        {
            try
            {
                await sensor.InitDefault(InitTimeoutMs, NewSensorDataHandler).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                newSensorEvent(new GeneralSensorAsyncInitResult(new SensorInitializationException(
                    new GeneralSensor(sensor.SensorType, 0) { FriendlyName = sensor.SensorType.ToString() }, e.Message, e)));
                return;
            }
            sensor.SensorId = GetNewSensorId(sensor);
            newSensorEvent(new GeneralSensorAsyncInitResult(new KeyValuePair<GeneralSensor, WinRTSensor>(
                new GeneralSensor(sensor.SensorType, sensor.SensorId) { FriendlyName = sensor.SensorType.ToString(), Description = sensor.SensorType.ToString() },
                sensor)));
        }

        protected void NewSensorDataHandler(SensorRecord record, Exception exception, SensorEventType eventType)
        {
            SensorDataReceived?.Invoke(record, exception, eventType);
        }

        protected int GetNewSensorId(WinRTSensor sensor) => Interlocked.Increment(ref _lastSensorId);
    }
}
