using System;

namespace TcpConnectWrap.Models
{
    /// <summary>
    /// Licence request for one terminal serial number.
    /// </summary>
    public class LicRequest
    {
        public string indentifier;
        public string project;
        public int? CRMID;
        public string RMS;
    }

    /// <summary>
    /// The licence: active within from..to; isError when the server has none for the serial.
    /// </summary>
    public class LicAnswer
    {
        public DateTime from;
        public DateTime to;
        public bool active;
        public bool isError;
    }

    /// <summary>
    /// Sent after the licence: the signature of its bytes and the key that checks it.
    /// </summary>
    public class AdditionalLicData
    {
        public string signature;
        public LicCertificate certificate;
    }

    public class LicCertificate
    {
        /// <summary>
        /// The public key as a Base64 CSP blob.
        /// </summary>
        public string openCert;
    }
}
