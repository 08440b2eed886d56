/*
 * Wraps the system's default accelerometer so its properties can be listed, read and written.
 * InitDefault must run first: it stores the data handler and fetches the sensor into _sensor, and
 * every other member throws NotSupportedException while _sensor is still null. GetAllProperties
 * builds view models from live sensor values. GetProperty and SetProperty exchange Transform as an
 * enum name string, and ReportInterval and ReportLatency as uint. Failures in SetProperty come out
 * as WinRTApiException.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;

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
	public class Win10Accelerometer : WinRTAccelerometerBase
	{
		private const SensorType SENSOR_TYPE = SensorType.Accelerometer;

		/// <summary>
		/// Stays null until InitDefault finds a sensor; each public accessor checks it before
		/// touching the device.
		/// </summary>
		protected Accelerometer _sensor;

		private NewSensorDataReceived _dataReceived;

		public override SensorType SensorType
		{
			get
			{
				return SENSOR_TYPE;
			}
		}

		protected override Accelerometer AccelerometerSensor
		{
			get
			{
				return _sensor;
			}
		}

		protected override NewSensorDataReceived DataReceived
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

		public override async Task InitDefault(uint timeout, NewSensorDataReceived newSensorDataHandler)
		{
			// The handler is stored before the lookup, so it stays set even when no sensor is
			// found and the method throws.
			_dataReceived = newSensorDataHandler;
			// Accelerometer.GetDefault returns null when the machine has no accelerometer; that
			// null becomes a SensorMissingFromSystem failure below.
			_sensor = await Task.Run(() => Accelerometer.GetDefault()).ConfigureAwait(false);
			if (_sensor == null)
			{
				throw new WinRTApiException(WinRTFailureReason.SensorMissingFromSystem, SensorInitFailedError());
			}
		}

		public override IEnumerable<PropertyViewModel> GetAllProperties(WinRTSensorDataProvider api, GeneralSensor generalSensor)
		{
			if (_sensor == null)
				throw new NotSupportedException();
			
			// Read-only numbers use invariant culture, so the text does not depend on the user's
			// locale.
			var result = new List<PropertyViewModel>
			{
				GetSafelyReadOnlyProperty(ReadOnlySensorProperty.Identifier,
					() => _sensor.DeviceId),
				GetSafelyReadOnlyProperty(ReadOnlySensorProperty.MaxBatchSize,
					() => _sensor.MaxBatchSize.ToString(CultureInfo.InvariantCulture)),
				GetSafelyReadOnlyProperty(ReadOnlySensorProperty.MinimumReportInterval,
					() => _sensor.MinimumReportInterval.ToString(CultureInfo.InvariantCulture)),
				GetSafelyReadWriteProperty(ReadWriteSensorProperty.ReportInterval,
					() => _sensor.ReportInterval, api, generalSensor),
				GetSafelyReadWriteProperty(ReadWriteSensorProperty.ReportLatency,
					() => _sensor.ReportLatency, api, generalSensor),
				GetSafelyReadWriteProperty(ReadWriteSensorProperty.Transform,
					() => _sensor.ReadingTransform.ToString(), api, generalSensor), //return string == serialization of enum
			};

			return result;
		}

		public override object GetProperty(ReadWriteSensorProperty property)
		{
			if (_sensor == null)
				throw new NotSupportedException();
			
			// The result type varies by property: a string for Transform and a boxed uint for the
			// two intervals, so callers must cast to match.
			switch (property)
			{
				case ReadWriteSensorProperty.Transform:
					return _sensor.ReadingTransform.ToString(); //serialization of enum
				case ReadWriteSensorProperty.ReportInterval:
					{
						return _sensor.ReportInterval;
					}
				case ReadWriteSensorProperty.ReportLatency:
					{
						return _sensor.ReportLatency;
					}
				default:
					throw new WinRTApiException(WinRTFailureReason.InvalidSensorProperty, PropertyNotExistsErrorMessage(property.ToString()));
			}
		}

		public override void SetProperty(ReadWriteSensorProperty property, object value)
		{
			if (_sensor == null)
				throw new NotSupportedException();

			try
			{
				switch (property)
				{
					case ReadWriteSensorProperty.Transform:
						// The parse ignores case, so "landscape" gives
						// DisplayOrientations.Landscape. A non-string value or an unknown name
						// throws, and the general catch below wraps it.
						DisplayOrientations valueOrientation =
							(DisplayOrientations)Enum.Parse(typeof(DisplayOrientations), (string)value, true);
						_sensor.ReadingTransform = valueOrientation;
						break;
					case ReadWriteSensorProperty.ReportInterval:
						{
							// Unboxing needs a boxed uint exactly; a boxed int throws
							// InvalidCastException and is reported as InvalidPropertyValue.
							uint valueUInt = (uint)value;
							// The bare Exception only signals rejection; the catch at the end
							// turns it into InvalidPropertyValue. Example: with
							// MinimumReportInterval 16, a value of 10 is refused.
							if (valueUInt < _sensor.MinimumReportInterval)
								throw new Exception();
							_sensor.ReportInterval = valueUInt;
							break;
						}
					case ReadWriteSensorProperty.ReportLatency:
						{
							uint valueUInt = (uint)value;
							// Latency may not exceed what one full batch spans. Example: interval
							// 16 and MaxBatchSize 100 allow up to 1600, so 2000 is refused.
							if (valueUInt > _sensor.ReportInterval * _sensor.MaxBatchSize)
								throw new Exception();
							_sensor.ReportLatency = valueUInt;
							break;
						}
					default:
						throw new WinRTApiException(WinRTFailureReason.InvalidPropertyValue, InvalidPropertyValueErrorMessage(property, value));
				}
			}
			catch (WinRTApiException)
			{
				// WinRTApiException from the default case passes through as-is rather than being
				// wrapped a second time.
				throw;
			}
			catch (Exception e)
			{
				// All other failures keep the original exception as the inner exception.
				throw new WinRTApiException(WinRTFailureReason.InvalidPropertyValue, InvalidPropertyValueErrorMessage(property, value), e);
			}
		}
	}
}
