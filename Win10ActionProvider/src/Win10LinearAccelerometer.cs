/*
 * Reuses the accelerometer wrapper but asks Windows for a linear accelerometer, which reports
 * acceleration with gravity removed. Only the sensor type, the initialization and the callback
 * storage differ.
 */
using ISHAutomation.CommonResources;
using System.Threading.Tasks;
using Windows.Devices.Sensors;
using WinRTActionProvider;
using ActionManager.Win10ActionProvider.Sensors.InheritedFromWin8Sensors;
using SensorViewer.Common.Enums;
using SensorViewer.Common.PropertiesViewModels;

namespace ActionManager.Win10ActionProvider.Sensors
{
    /// <summary>
    /// windows api wrapper of LINEAR_ACCELEROMETER sensor
    /// </summary>
    class Win10LinearAccelerometer : Win10Accelerometer
    {
        private const SensorType SENSOR_TYPE = SensorType.LinearAccelerometer;
        /// <summary>
        /// This class has its own callback field, and the DataReceived override below reads and
        /// writes it.
        /// </summary>
        private WinRTActionProvider.Abstract.NewSensorDataReceived _dataReceived;

        public async override Task InitDefault(uint timeout, WinRTActionProvider.Abstract.NewSensorDataReceived newSensorDataHandler)
        {
            _dataReceived = newSensorDataHandler;
            // The Linear reading type selects the gravity-free accelerometer. GetDefault returns
            // null when the device lacks it, and that case becomes a SensorNotInitiated error.
            _sensor = await Task.Run(() => Accelerometer.GetDefault(AccelerometerReadingType.Linear)).ConfigureAwait(false);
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

        protected override WinRTActionProvider.Abstract.NewSensorDataReceived DataReceived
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
    }
}
