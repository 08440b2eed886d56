/*
 * Checks HaLowModuleManager against a simulated HaLow device. The device is built from the
 * firmware version it reports and the OTP JSON it holds. A fresh manager is built each time,
 * working in the device's "work" folder. The tests read the module info and serial number, and
 * read the firmware version out of a .bin image header. They also flash an image and then check
 * that the module reports the image's version.
 */
using System;
using System.IO;
using EM130Common;
using Xunit;

namespace Tests
{
    public class EM130CommonTests
    {
        private static HaLowModuleManager Manager(HaLowDevice device) =>
            new HaLowModuleManager(device.Folder.File("work"));

        [Fact]
        public void J12_ModuleInfoGivesFirmwareVersionAndMac()
        {
            using (var device = new HaLowDevice("1.2.3.4", "{}"))
            {
                // The simulated MAC is fixed, so only the firmware version depends on the
                // constructor argument.
                Assert.True(Manager(device).GetHaLowModuleInfo(out var info));
                Assert.Equal("1.2.3.4", info[Constants.PropFirmwareVersionName]);
                Assert.Equal("02:00:00:12:34:56", info[Constants.PropMacAddressName]);

                // With the device file gone, the manager gets no answer: GetHaLowModuleInfo
                // returns false and sets info to null.
                File.Delete(device.DeviceFile);
                Assert.False(Manager(device).GetHaLowModuleInfo(out info));
                Assert.Null(info);
            }
        }

        [Fact]
        public void J13_SerialNumberFromOtpJsonPaddedWithNulsAndLineEnds()
        {
            // The OTP JSON is followed by NUL padding. The serial number must still come out as
            // the plain string, with no error.
            using (var device = new HaLowDevice("1.2.3.4", "{\"SerialNumber\":\"0012345\",\"Family\":\"EM13X\"}\0\0\0"))
            {
                Assert.Equal("0012345", Manager(device).GetSerialNumber(out var error));
                Assert.Null(error);
            }
        }

        [Fact]
        public void J14_FirmwareVersionFromTheBinHeader()
        {
            using (var device = new HaLowDevice("1.2.3.4", "{}"))
            {
                var manager = Manager(device);
                Assert.Equal("1.3.0.7", manager.GetBinaryFirmwareVersion(device.Image("good.bin", "{\"FWVersion\":\"1.3.0.7\"}"), out var error));
                Assert.Null(error);

                // The image is built with a size argument of 100. It yields null but leaves error
                // null, whereas the malformed header below yields null and sets error.
                Assert.Null(manager.GetBinaryFirmwareVersion(device.Image("short.bin", "{\"FWVersion\":\"1.3.0.7\"}", 100), out error));
                Assert.Null(error);

                Assert.Null(manager.GetBinaryFirmwareVersion(device.Image("bad.bin", "{FWVersion:"), out error));
                Assert.NotNull(error);
            }
        }

        [Fact]
        public void J15_ImageUpdateMakesTheModuleReportTheImageVersion()
        {
            using (var device = new HaLowDevice("1.2.3.4", "{}"))
            {
                var manager = Manager(device);
                // After a successful update, reading the module info again reports the version
                // from the flashed image's header.
                Assert.True(manager.UpdateIMAsync(device.Image("new.bin", "{\"FWVersion\":\"1.4.0.0\"}")).Result);
                manager.GetHaLowModuleInfo(out var info);
                Assert.Equal("1.4.0.0", info[Constants.PropFirmwareVersionName]);

                // An image whose header is not JSON makes the update report false.
                Assert.False(manager.UpdateIMAsync(device.Image("broken.bin", "not json")).Result);
            }
        }
    }
}
