using ISHAutomation.CommonResources;
using System.Threading.Tasks;
using Windows.Devices.Sensors;
using WinRTActionProvider;
using ActionManager.Win10ActionProvider.Sensors.InheritedFromWin8Sensors;
using SensorViewer.Common.Enums;

namespace ActionManager.Win10ActionProvider.Sensors
{
    /// <summary>
    /// windows api wrapper of the orientation sensor for RELATIVE readings
    /// </summary>
    class Win10RelativeOrientation : Win10OrientationSensor
    {
        private const SensorType SENSOR_TYPE = SensorType.RelativeOrientationSensor;

        public async override Task InitDefault(uint timeout, WinRTActionProvider.Abstract.NewSensorDataReceived newSensorDataHandler)
        {
            DataReceived = newSensorDataHandler;
            // Assigns the sensor field inherited from Win10OrientationSensor with relative readings, so
            // the base class reads this sensor; null when the device has none.
            _sensor = await Task.Run(() => OrientationSensor.GetDefaultForRelativeReadings()).ConfigureAwait(false);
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
    }
}
