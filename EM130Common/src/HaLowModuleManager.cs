using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading.Tasks;

using Brimeto.HaLowSupport;
using Brimeto.HaLowSupport.Types;

namespace EM130Common
{
    // this class provides High level of access to the IM. The underlying HaLowModule wraps around the IM APIs
    // 
    public sealed class HaLowModuleManager
    {
        // DO NOT CHANGE THESE

        // location of the serial number in OTP, starting after header
        const int _OTPSerialNumberIndex = 1;
        // .bin header size, always 2048
        const int _binaryHeaderVerSize = 2048;

        // based off IM board, module has physical sn on the sticker
        readonly HaLowModule _haLowModule = null;

        public HaLowModuleManager(string path)
        {
            _haLowModule = new HaLowModule(path);  
        }

        public bool GetHaLowModuleInfo(out Dictionary<string, string> moduleInfo)
        {
            moduleInfo = null;

            // Any response but SX_RESPONSE_OK returns false and leaves moduleInfo null, so callers
            // must check the result first.
            if (_haLowModule.GetInfoNoEvent(out var connInfo) != SXResponse.SX_RESPONSE_OK)
            {
                return false;
            }

            // Keys come from Constants so callers look values up by the shared names.
            moduleInfo = new Dictionary<string, string>()
            {
                { Constants.PropFirmwareVersionName, connInfo.Version },
                { Constants.PropMacAddressName, connInfo.Mac }
            };

            return true;
        }

        /// <summary>
        /// Get module serial number
        /// </summary>
        /// <param name="exception"></param>
        /// <returns></returns>
        public string GetSerialNumber(out Exception exception)
        {
            exception = null;

            string data = null;
            // starting after header
            _haLowModule.ReadOTP(_OTPSerialNumberIndex, ref data);

            if (!string.IsNullOrEmpty(data))
            {
                try
                {
                    // Trailing NULs and line endings padding the OTP text are trimmed before
                    // parsing. Deserialize reports its own parse errors through exception, so this
                    // catch only sees other failures.
                    var imModule = Deserialize<IMModule>(data.TrimEnd('\0', '\r', '\n'), out exception);
                    if (imModule != null)
                    {
                        return imModule.SerialNumber;
                    }
                }
                catch (Exception e)
                {
                    exception = e;
                }
            }

            return null;
        }

        /// <summary>
        /// Update IM image
        /// </summary>
        /// <param name="updatefile"></param>
        /// <returns></returns>
        public async Task<bool> UpdateIMAsync(string updatefile)
        {
            return await _haLowModule.UpdateIMImageAsync(updatefile) == SXResponse.SX_RESPONSE_OK;
        }

        /// <summary>
        /// Get version number from binary file. 
        /// Typically, a .bin file's first 2048 bytes is the header
        /// </summary>
        /// <param name="file"></param>
        /// <returns></returns>
        public string GetBinaryFirmwareVersion(string file, out Exception exception)
        {
            exception = null;

            if (!File.Exists(file))
            {
                return null;
            }

            var data = new byte[_binaryHeaderVerSize];

            try
            {
                using (var stream = new FileStream(file, FileMode.Open, FileAccess.Read))
                {
                    // Only one Read is made. Any count below 2048, including a file shorter than
                    // the header, gives null with no exception.
                    var readBytes = stream.Read(data, 0, data.Length);
                    stream.Close();

                    if (readBytes == data.Length)
                    {
                        // All 2048 bytes are decoded. The JSON sits at the start and NUL padding
                        // fills the rest, for example 80 bytes of JSON then 1968 NULs, which
                        // TrimEnd removes.
                        var headerString = Encoding.UTF8.GetString(data);
                        if (!string.IsNullOrEmpty(headerString))
                        {
                            var binHeaderDataObj = Deserialize<UpdateBinaryHeader>(headerString.TrimEnd('\0', '\r', '\n'), out exception);
                            if (binHeaderDataObj != null)
                            {
                                return binHeaderDataObj.FWVersion;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                exception = e;
            }

            return null;
        }

        /// <summary>
        /// Never throws. A parse failure returns null and sets exception.
        /// </summary>
        private T Deserialize<T>(string data, out Exception exception) where T : class
        {
            exception = null;

            try
            {
                using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(data)))
                {
                    var serializer = new DataContractJsonSerializer(typeof(T));
                    return (T)serializer.ReadObject(ms);
                }
            }
            catch (Exception e)
            {
                exception = e;
                return null;
            }
        }
    }
}
