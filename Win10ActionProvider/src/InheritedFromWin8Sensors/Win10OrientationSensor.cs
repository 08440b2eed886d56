/*
 * Wraps an orientation sensor so its properties can be listed, read and written. InitDefault must
 * run first; until _sensor is set, each accessor throws NotSupportedException. Writing ReadingType
 * does not change a setting in place: it replaces _sensor with a new absolute or relative
 * instance. When a data handler is present, StopEvent runs before the swap and StartEvent after
 * it. If the new instance cannot be created, the old one is kept and a WinRTApiException is
 * thrown. Other failures are wrapped the same way as in the accelerometer wrapper.
 */
using System;
using System.Collections.Generic;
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
	public class Win10OrientationSensor : WinRTOrientationBase
	{
		private const SensorType SENSOR_TYPE = SensorType.OrientationSensor;

		/// <summary>
		/// SetProperty can replace this instance, so it always holds the sensor for the current
		/// reading type.
		/// </summary>
		protected OrientationSensor _sensor;

		private NewSensorDataReceived _dataReceived;

		public override SensorType SensorType
		{
			get
			{
				return SENSOR_TYPE;
			}
		}

		/// <summary>
		/// Reads the field on every call, so base-class code sees the replacement instance after a
		/// ReadingType change.
		/// </summary>
		protected override OrientationSensor OrientationSensor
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
			_dataReceived = newSensorDataHandler;
			// GetDefault gives the absolute-reading sensor, so the wrapper starts in Absolute
			// mode.
			_sensor = await Task.Run(() => OrientationSensor.GetDefault()).ConfigureAwait(false);
			if (_sensor == null)
			{
				throw new WinRTApiException(WinRTFailureReason.SensorMissingFromSystem, SensorInitFailedError());
			}
		}

		public override IEnumerable<PropertyViewModel> GetAllProperties(WinRTSensorDataProvider api, GeneralSensor generalSensor)
		{
			if (_sensor == null)
				throw new NotSupportedException();
			
			var result = new List<PropertyViewModel>
			{
				GetSafelyReadOnlyProperty(ReadOnlySensorProperty.Identifier,
				() => _sensor.DeviceId),
				GetSafelyReadOnlyProperty(ReadOnlySensorProperty.MinimumReportInterval,
				() => _sensor.MinimumReportInterval.ToString(System.Globalization.CultureInfo.InvariantCulture)),
				GetSafelyReadWriteProperty(ReadWriteSensorProperty.ReportInterval,
				() => _sensor.ReportInterval, api, generalSensor),
				GetSafelyReadWriteProperty(ReadWriteSensorProperty.Transform,
				() => _sensor.ReadingTransform.ToString(), api, generalSensor), //return string == serialization of enum
				GetSafelyReadWriteProperty(ReadWriteSensorProperty.ReadingType,
				() => _sensor.ReadingType.ToString(), api, generalSensor), //return string == serialization of enum
			};

			return result;
		}

		public override object GetProperty(ReadWriteSensorProperty property)
		{
			if (_sensor == null)
				throw new NotSupportedException();
			
			// Transform and ReadingType come back as enum name strings and ReportInterval as a
			// boxed uint.
			switch (property)
			{
				case ReadWriteSensorProperty.Transform:
					return _sensor.ReadingTransform.ToString(); //serializara enum to string
				case ReadWriteSensorProperty.ReportInterval:
					return _sensor.ReportInterval;
				case ReadWriteSensorProperty.ReadingType:
					return _sensor.ReadingType.ToString(); //serializara enum to string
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
						DisplayOrientations valueOrientation =
							(DisplayOrientations)Enum.Parse(typeof(DisplayOrientations), (string)value, true);
						_sensor.ReadingTransform = valueOrientation;
						break;
					case ReadWriteSensorProperty.ReportInterval:
						{
							uint valueUInt = (uint)value;
							if (valueUInt < _sensor.MinimumReportInterval)
								throw new Exception();
							_sensor.ReportInterval = valueUInt;
							break;
						}
					case ReadWriteSensorProperty.ReadingType:
						{
							SensorReadingType valueReadingType =
								(SensorReadingType)Enum.Parse(typeof(SensorReadingType), (string)value, true);

							// Asking for the current type does nothing: no new instance is created
							// and events are left untouched.
							if (valueReadingType == _sensor.ReadingType)
							{
								break;
							}

							OrientationSensor newSensor = null;

							// StopEvent runs while _sensor is still the old instance, and
							// StartEvent runs after the assignment, so each acts on the instance
							// current at that moment. Without a handler, events are not touched.
							if (_dataReceived != null)
							{
								StopEvent();
							}

							try
							{
								// A parsed value other than Absolute or Relative leaves newSensor
								// null and takes the failure path below.
								if (valueReadingType == SensorReadingType.Absolute)
								{
									newSensor = OrientationSensor.GetDefault();
								}
								else if (valueReadingType == SensorReadingType.Relative)
								{
									newSensor = OrientationSensor.GetDefaultForRelativeReadings();
								}
							}
							catch
							{
								// An exception from either factory is treated the same as a null
								// result.
								newSensor = null;
							}

							// On failure _sensor still holds the old instance, and its stopped
							// events start again.
							if (newSensor == null)
							{
								if (_dataReceived != null)
								{
									StartEvent();
								}
								// Example message: "ReadingType property change failed for sensor
								// OrientationSensor. Cannot create new sensor instance for
								// Relative."
								throw new WinRTApiException(WinRTFailureReason.SensorMissingFromSystem, $"{property} property change failed for sensor {SensorType}. Cannot create new sensor instance for {valueReadingType}.");
							}

							// The swap happens only after creation has succeeded, so _sensor is
							// never left null.
							_sensor = newSensor;

							if (_dataReceived != null)
							{
								StartEvent();
							}

							break;
						}
					default:
						throw new WinRTApiException(WinRTFailureReason.InvalidSensorProperty, PropertyNotExistsErrorMessage(property.ToString()));
				}
			}
			catch (WinRTApiException)
			{
				// This passes the SensorMissingFromSystem error from a failed swap, and the
				// InvalidSensorProperty error, through without rewrapping.
				throw;
			}
			catch (Exception e)
			{
				// Cast and parse failures, and the minimum-interval rejection, end up here as
				// InvalidPropertyValue.
				throw new WinRTApiException(WinRTFailureReason.InvalidPropertyValue, InvalidPropertyValueErrorMessage(property, value), e);
			}
		}
	}
}
