// Stand-in for the HaLow module and its support library (Brimeto.HaLowSupport): the members that
// EM130Common calls. The module is a device this machine lacks; its state is kept in the device
// file named by the environment variable HALOW_DEVICE, one "Name=value" a line:
//   FirmwareVersion=1.2.3.4
//   MAC=02:00:00:12:34:56
//   OTP1={"SerialNumber":"0012345"}      (OTP record 1; OTP<n> for record n)
// No device file means no module: every call answers SX_RESPONSE_NO_DEVICE.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading.Tasks;
using Brimeto.HaLowSupport.Types;

namespace Brimeto.HaLowSupport.Types
{
    public class ModuleInfo
    {
        public string Version { get; set; }
        public string Mac { get; set; }
    }
}

namespace Brimeto.HaLowSupport
{
    public enum SXResponse
    {
        SX_RESPONSE_OK,
        SX_RESPONSE_NO_DEVICE,
        SX_RESPONSE_BAD_IMAGE,
    }

    public class HaLowModule
    {
        private const int ImageHeaderSize = 2048;
        private static readonly object DeviceLock = new object();

        [DataContract]
        private class ImageHeader
        {
            [DataMember] public string FWVersion { get; set; }
        }

        /// <param name="path">the library's working folder</param>
        public HaLowModule(string path)
        {
            Directory.CreateDirectory(path);
        }

        private static string DeviceFile => Environment.GetEnvironmentVariable("HALOW_DEVICE");

        private static Dictionary<string, string> ReadDevice()
        {
            string file = DeviceFile;
            if (string.IsNullOrEmpty(file) || !File.Exists(file))
                return null;
            return File.ReadAllLines(file).Where(l => l.Contains("="))
                .ToDictionary(l => l.Substring(0, l.IndexOf('=')).Trim(), l => l.Substring(l.IndexOf('=') + 1).Trim());
        }

        public SXResponse GetInfoNoEvent(out ModuleInfo info)
        {
            info = null;
            lock (DeviceLock)
            {
                var device = ReadDevice();
                if (device == null)
                    return SXResponse.SX_RESPONSE_NO_DEVICE;
                device.TryGetValue("FirmwareVersion", out var version);
                device.TryGetValue("MAC", out var mac);
                info = new ModuleInfo { Version = version, Mac = mac };
                return SXResponse.SX_RESPONSE_OK;
            }
        }

        public SXResponse ReadOTP(int index, ref string data)
        {
            lock (DeviceLock)
            {
                var device = ReadDevice();
                if (device == null)
                    return SXResponse.SX_RESPONSE_NO_DEVICE;
                device.TryGetValue("OTP" + index, out data);
                return SXResponse.SX_RESPONSE_OK;
            }
        }

        /// <summary>Writes the image to the module, which then reports the version in the image's header.</summary>
        public Task<SXResponse> UpdateIMImageAsync(string file)
        {
            return Task.Run(() =>
            {
                string version = ReadImageVersion(file);
                lock (DeviceLock)
                {
                    var device = ReadDevice();
                    if (device == null)
                        return SXResponse.SX_RESPONSE_NO_DEVICE;
                    if (version == null)
                        return SXResponse.SX_RESPONSE_BAD_IMAGE;
                    device["FirmwareVersion"] = version;
                    File.WriteAllLines(DeviceFile, device.Select(p => p.Key + "=" + p.Value));
                    return SXResponse.SX_RESPONSE_OK;
                }
            });
        }

        private static string ReadImageVersion(string file)
        {
            try
            {
                byte[] header = new byte[ImageHeaderSize];
                using (var stream = File.OpenRead(file))
                {
                    if (stream.Read(header, 0, header.Length) != header.Length)
                        return null;
                }
                string json = Encoding.UTF8.GetString(header).TrimEnd('\0', '\r', '\n');
                using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(json)))
                    return ((ImageHeader)new DataContractJsonSerializer(typeof(ImageHeader)).ReadObject(ms)).FWVersion;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
