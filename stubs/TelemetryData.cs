// Stand-in for the host SDK's telemetry data types (Torritix.GalveVex.TelemetryData).
using Google.Protobuf.WellKnownTypes;

namespace Torritix.GalveVex.TelemetryData
{
    /// <summary>The medium of a network adapter; each medium answers to two names.</summary>
    public enum PhysicalMedium
    {
        Unknown = 0,
        Ethernet = 1,
        NIC = Ethernet,
        Wlan = 2,
        NativeWiFi = Wlan,
        Wwan = 3,
        WirelessWAN = Wwan,
        Virtual = 4
    }

    /// <summary>The host's network commodity record; its field names key the common format.</summary>
    public class CommodityData_NET
    {
        public PhysicalMedium PhysicalMedium { get; set; }
        public int AdapterIndex { get; set; }
    }

    /// <summary>Telemetry of one network adapter.</summary>
    public class NetworkDeviceInfo
    {
        public string? Name { get; set; }
        public string? Manufacturer { get; set; }
        public string? Description { get; set; }
        public string? DeviceInstanceId { get; set; }
        public string? MACAddress { get; set; }
        public ulong MaxSpeedInBitsPerSecond { get; set; }
        public string? AdapterName { get; set; }
        public string? DriverINF { get; set; }
        public string? DriverProvider { get; set; }
        public string? DriverVersion { get; set; }
        public Timestamp? DriverDate { get; set; }
        public string? DriverName { get; set; }
        public int AdapterIndex { get; set; }
        public string? DeviceSystemName { get; set; }
        public bool IsVirtual { get; set; }
        public int MaximumTransmissionUnitInBytes { get; set; }
        public long MaxReceiveSpeedInBitsPerSecond { get; set; }
        public long MaxTransmitSpeedInBitsPerSecond { get; set; }
        public PhysicalMedium PhysicalMedium { get; set; }
        public List<string> Capability { get; } = [];
        public bool ConnectionStatus { get; set; }
        public ulong CurrentSpeedInBps { get; set; }
        public long SpeedInMbps { get; set; }
        public string? PowerStatus { get; set; }
        public bool RadioOn { get; set; }
        public string? IPv4Address { get; set; }
        public string? IPv4Mask { get; set; }
        public List<string> IPv6Address { get; } = [];
        public List<string> Gateway { get; } = [];
        public long NumberOfPacketsReceived { get; set; }
        public long NumberOfPacketsSent { get; set; }
        public long BytesReceived { get; set; }
        public long BytesSent { get; set; }
        public long BytesTotal { get; set; }
        public long NumberOfOutPacketsDiscarded { get; set; }
        public long NumberOfOutPacketsError { get; set; }
        public long NumberOfInPacketsDiscarded { get; set; }
        public long NumberOfInPacketsError { get; set; }
        public bool DHCPEnabled { get; set; }
        public bool IPEnabled { get; set; }
        public bool HasDHCPServer { get; set; }
        public string? DHCPServer { get; set; }
        public Timestamp? DHCPLeaseObtainedDateTime { get; set; }
        public Timestamp? DHCPLeaseExpiryDataTime { get; set; }
        public long DHCPLeasedTimeInSeconds { get; set; }
        public bool DHCPLeaseObtained { get; set; }
        public bool WindowsInternetNameServiceAvailability { get; set; }
        public bool PrimaryWindowsInternetNameServiceAvailablity { get; set; }
        public string? PrimaryWindowsInternetNameServiceAddress { get; set; }
        public bool SecondaryWindowsInternetNameServiceAvailablity { get; set; }
        public string? SecondaryWindowsInternetNameServiceAddress { get; set; }
        public string? OtherWindowsInternetNameServiceAddress { get; set; }
    }
}
