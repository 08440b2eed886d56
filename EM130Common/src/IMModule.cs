using System.Runtime.Serialization;

namespace EM130Common
{
    /// <summary>
    /// iM module data stored in OTP as JSON.
    ///     BoardNumber:        Modem module part number with part revision.
    ///     Family:             Indicates which module family
    ///     Manufacturer:       Module manufacturer
    ///     SerialNumber:       Module serial number encoded as ascii decimal digits
    /// </summary>
    [DataContract]
    public class IMModule
    {
        public IMModule()
        {
        }

        /// <summary>
        /// JSON keys must match these property names exactly, so renaming one stops existing OTP
        /// data from filling it. An absent key leaves null.
        /// </summary>
        [DataMember]
        public string BoardNumber { get; set; }

        [DataMember]
        public string Family { get; set; }

        [DataMember]
        public string Manufacturer { get; set; }

        [DataMember]
        public string SerialNumber { get; set; }
    }

    /// <summary>
    /// Binary .bin file header in JSON format
    /// </summary>
    [DataContract]
    public class UpdateBinaryHeader
    {
        /// <summary>
        /// Only FWVersion is read from the header. The names must match the header JSON keys.
        /// </summary>
        [DataMember]
        public string FWVersion { get; set; }

        [DataMember]
        public string SHA1 { get; set; }         

        [DataMember]
        public string Comment { get; set; }
    }
}
