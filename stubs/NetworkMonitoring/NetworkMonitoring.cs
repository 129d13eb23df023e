// Stands in for the host application's NetworkMonitoring data classes: the configuration that the host
// hands to this library as JSON and the report it reads back. Plain classes, as the mappers write into them.
using System.Collections.Generic;

namespace AlveNix.Cag.Common.NetworkMonitoring
{
    public enum SnmpAuth { None, MD5, SHA, SHA256, SHA128, SHA192 }

    public enum SnmpEnc { None, DES, TripleDES, AES128, AES192, AES256 }

    public class SnmpGroupStruct
    {
        public string Name { get; set; }
        public List<SnmpDeviceStruct> Devices { get; set; }
    }

    public class SnmpDeviceStruct
    {
        public string Name { get; set; }
        public string IPAddress { get; set; }
        public int SnmpVersion { get; set; }
        public bool IsEnabled { get; set; }
        public string DeviceUID { get; set; }
        public string MonitorUID { get; set; }
        public bool SendsEmail { get; set; }
        public bool CreatesTicket { get; set; }
        public int Severity { get; set; }
        public string Community { get; set; }
        public string V3User { get; set; }
        public string V3Password { get; set; }
        public string V3EncryptionKey { get; set; }
        public string V3Context { get; set; }
        public SnmpAuth Authentication { get; set; }
        public SnmpEnc Encryption { get; set; }
        public List<SnmpMonitorStruct> Monitors { get; set; }
    }

    public class SnmpMonitorStruct
    {
        public string OID { get; set; }
        public string Rule { get; set; }
        public bool IsEnabled { get; set; }
        public string Value { get; set; }
        public bool IsOK { get; set; }
        public string Error { get; set; }
    }
}
