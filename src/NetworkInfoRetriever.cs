/*
 * Builds an inventory of the machine's network adapters by joining the MSFT_NetAdapter WMI class
 * with a device-class enumeration, .NET NetworkInterface data, Win32_NetworkAdapterConfiguration
 * and a wireless client. CollectData calls GetAllNetworkInfo, which pairs each WMI adapter with
 * the device entry of the same PnP id. It passes each pair to CreateNetworkDataEx, which fills
 * static fields and then calls FillNetworkDynamicInfo for counters, addresses, WINS, DHCP and
 * radio state. The records become common-format entries whose commodity type follows the physical
 * medium. GetValidItemIds rereads WMI on its own and returns the ids and indexes of testable
 * adapters, using the same "NetworkAdapter_" id scheme. Failures are logged and turned into an
 * empty list, a skipped adapter or a false result, so none of them is thrown to the caller.
 */
using Torritix.GalveVex.Common;
using Torritix.GalveVex.DiagnosticResults;
using Torritix.GalveVex.Sdk.Common;
using Torritix.GalveVex.Sdk.Common.Utilities.Extensions;
using Torritix.GalveVex.Sdk.Common.Utilities.Helpers.DeviceEnumeration;
using Torritix.GalveVex.Sdk.Common.Utilities.Logging;
using Torritix.GalveVex.Sdk.Metadata;
using Torritix.GalveVex.TelemetryData;
using Google.Protobuf.WellKnownTypes;
using System.Management;
using System.Net.NetworkInformation;

namespace Torritix.GalveVex.Plugins
{
    /// <summary>
    /// Besides the logger and the lookup table the instance keeps no state, so each public call
    /// rereads WMI and the device list and reflects the system at that moment.
    /// </summary>
    public class NetworkInfoRetriever : INetworkInfoRetriever
    {
        private readonly IDtpLog _log;
        /// <summary>
        /// Device setup class GUID passed to the device enumeration helper; an adapter is reported
        /// only if one of the devices returned for this class has its PnP id.
        /// </summary>
        private const string NetworkGuid = "{4d36e972-e325-11ce-bfc1-08002be10318}";
        /// <summary>
        /// NdisPhysicalMedium codes that make a non-virtual adapter testable; only the keys are
        /// looked up, both for IsTestable in CreateNetworkDataEx and for the filter in
        /// GetValidItemIds, so a change here affects both.
        /// </summary>
        private readonly Dictionary<uint, string> _testablePhysicalMedium =
                                 new Dictionary<uint, string>
                                 {
                                     { 0x01, "Wireless" }, { 0x08, "Wwan" }, { 0x09, "Wimax" }, { 0x0E, "Ethernet" }
                                 };

        /// <summary>
        /// Constructor for NetworkInfoRetriever
        /// </summary>
        /// <param name="log">IDtpLog</param>
        public NetworkInfoRetriever(IDtpLog log)
        {
            _log = log;
        }

        /// <summary>
        /// Method to collect data
        /// </summary>
        /// <param name="cancellationToken">cancellationToken</param>
        /// <returns>List of CommodityDataCommonFormat</returns>
        public List<CommodityDataCommonFormat> CollectData(CancellationToken cancellationToken)
        {
            try
            {
                // Cancellation is checked only once, before collection starts; the
                // OperationCanceledException it throws is caught by the catch below, so a
                // cancelled call logs an error and returns an empty list rather than propagating.
                cancellationToken.ThrowIfCancellationRequested();
                var networkList = GetAllNetworkInfo();
                // GetAllNetworkInfo returns null when WMI or the device enumeration yields
                // nothing, and an empty list when no adapter could be paired; both end as an empty
                // result.
                if (networkList == null || networkList.Count == 0)
                {
                    return [];
                }

                List<CommodityDataCommonFormat> commonList = new List<CommodityDataCommonFormat>(networkList.Count);
                foreach (NetworkDataEx net in networkList)
                {
                    CommodityType commodityType = CommodityType.Unknown;
                    // Ethernet gives EthernetCard, Wlan and Wwan give WirelessCard, and anything
                    // else gives NetworkCard, which from GetPhysicalMedium can only be Virtual.
                    switch (net.Info.PhysicalMedium)
                    {
                        case PhysicalMedium.Ethernet:
                            commodityType = CommodityType.EthernetCard;
                            break;
                        case PhysicalMedium.Wlan:
                        case PhysicalMedium.Wwan:
                            commodityType = CommodityType.WirelessCard;
                            break;
                        default:
                            commodityType = CommodityType.NetworkCard;
                            break;
                    }

                    // A fresh NetworkDiagnosticResult is built here only for its Metadata;
                    // IsTestable comes from the medium table and virtual flag in
                    // CreateNetworkDataEx, not from the commodity type chosen above.
                    CommodityDataCommonFormat commonData = CommodityDataCommonFormat.GetCommonType(new NetworkDiagnosticResult().Metadata,
                                                                                            net.Info,
                                                                                            net.ItemId,
                                                                                            net.IsTestable,
                                                                                            commodityType);

                    commonList.Add(commonData);
                }

                return commonList;
            }
            catch (Exception ex)
            {
                // A failure anywhere in the loop discards the records already built and returns an
                // empty list.
                _log.Error(NetworkDiagnostic.CollectErrorMessage).Debug(ex);
                return [];
            }
        }

        /// <summary>
        /// Retrieves the information about all network adapters
        /// </summary>
        /// <returns> A list of NetworkDataEx object containing information about all network adapters. </returns>
        private List<NetworkDataEx>? GetAllNetworkInfo()
        {
            using DisposableEnumerable<ManagementObject>? mgmtEnumerable = new
                SmarterWmiHelper("root\\StandardCimv2", "MSFT_NetAdapter").Get();
            // A null enumerable makes the comparison null, which is not true, so a null result and
            // an empty one both take the early return.
            if (mgmtEnumerable?.Any() != true)
            {
                return null;
            }

            List<DeviceInformation> devList = [];
            DeviceEnumeration.GetAllDevInfoForClassGuid(NetworkGuid, devList);

            if (devList.Count == 0)
            {
                return null;
            }

            List<NetworkDataEx> lst = new List<NetworkDataEx>();
            foreach (var net in mgmtEnumerable)
            {
                var adapterValue = net.GetValueOrDefault<string>("PnPDeviceID");
                if (!string.IsNullOrEmpty(adapterValue))
                {
                    // The match ignores case, and when several entries match, the first one in
                    // devList supplies the driver and manufacturer data.
                    DeviceInformation? deviceInformation = devList.FirstOrDefault(p => string.Equals(p.DeviceId, adapterValue, StringComparison.InvariantCultureIgnoreCase));
                    if (deviceInformation != null)
                    {
                        var networkDataEx = CreateNetworkDataEx(net, deviceInformation);
                        if (networkDataEx != null)
                        {
                            lst.Add(networkDataEx);
                        }
                        else
                        {
                            // Only a failed CreateNetworkDataEx is logged; adapters without a PnP
                            // id or without a matching device entry are skipped silently.
                            _log.Error(NetworkDiagnostic.ErrorMessage).Debug("GetAllNetworkInfo: Unable to get " + adapterValue + " networkInfo from , skipping to next.");
                        }
                    }
                }
            }

            return lst;
        }

        /// <summary>
        /// Collects all Network Static Data
        /// </summary>
        /// <param name="adapterObj"> The adapter.</param>
        /// <param name="driverObj"> The driver.</param>
        /// <returns> The network data, or null on failure. </returns>
        private NetworkDataEx? CreateNetworkDataEx(ManagementObject adapterObj, DeviceInformation driverObj)
        {
            try
            {
                // Read once up front because it drives both IsTestable and the physical medium
                // below.
                bool isVirtual = adapterObj.GetValueOrDefault<bool>("Virtual");
                uint interfaceType = adapterObj.GetValueOrDefault<uint>("InterfaceType");

                // ReSharper disable once UnusedVariable
                int isMediaConnected = adapterObj.GetValueOrDefault<int>("MediaConnectState");
                string pnpDeviceID = adapterObj.GetValueOrDefault<string>("PnPDeviceID");
                string address = adapterObj.GetValueOrDefault<string>("PermanentAddress");
                // Inserts a colon after every two characters, with a step of 3 because each insert
                // adds one character: "001122334455" gets inserts at 2, 5, 8, 11 and 14, giving
                // "00:11:22:33:44:55", and the loop stops at length 17. When address is null the
                // lifted comparison is false, the loop is skipped and MACAddress stays null.
                for (int i = 2; i < address?.Length; i += 3)
                {
                    address = address.Insert(i, ":");
                }

                // A whitespace-only PnP id falls back to DeviceInstanceId; the value feeds both
                // ItemId and DeviceInstanceId, while GetValidItemIds has no such fallback.
                pnpDeviceID = string.IsNullOrWhiteSpace(pnpDeviceID)
                                  ? adapterObj.GetValueOrDefault<string>("DeviceInstanceId")
                                  : pnpDeviceID;

                uint physicalMedium = adapterObj.GetValueOrDefault<uint>("NdisPhysicalMedium");

                // IsTestable needs a medium code in the table and a non-virtual adapter; a
                // physical adapter with medium 0x0E is testable, but a virtual adapter with the
                // same code is not.
                var networkDataEx = new NetworkDataEx
                {
                    ItemId = "NetworkAdapter_" + pnpDeviceID,
                    CollectionTime = DateTimeOffset.UtcNow,
                    IsTestable = _testablePhysicalMedium.ContainsKey(physicalMedium) &&
                                          ! isVirtual
                };

                var networkInfo = new NetworkDeviceInfo
                {
                    Name = adapterObj.GetValueOrDefault<string>("InterfaceDescription"),
                    Manufacturer = driverObj.Manufacturer,
                    Description = "Network",
                    DeviceInstanceId = pnpDeviceID,
                    MACAddress = address,
                    MaxSpeedInBitsPerSecond = adapterObj.GetValueOrDefault<ulong>("Speed"),
                    AdapterName = adapterObj.GetValueOrDefault<string>("Name"),
                    DriverINF = driverObj.InfFile,
                    DriverProvider = driverObj.DriverProvider,
                    DriverVersion = driverObj.DriverVersion,
                    DriverDate = Timestamp.FromDateTime(DateTime.SpecifyKind(driverObj.DriverDate,
                                                                             DateTimeKind.
                                                                                 Utc)),
                    //// The time must be converted to UTC before it can be written to Protobuf

                    DriverName = adapterObj.GetValueOrDefault<string>("DriverName"),
                    AdapterIndex = adapterObj.GetValueOrDefault<int>("InterfaceIndex"),
                    DeviceSystemName = adapterObj.GetValueOrDefault<string>("DeviceName"),
                    IsVirtual = isVirtual,
                    MaximumTransmissionUnitInBytes = adapterObj.GetValueOrDefault<int>("MtuSize"),
                    MaxReceiveSpeedInBitsPerSecond = adapterObj.GetValueOrDefault<long>("ReceiveLinkSpeed"),
                    MaxTransmitSpeedInBitsPerSecond = adapterObj.GetValueOrDefault<long>("TransmitLinkSpeed"),
                    PhysicalMedium = GetPhysicalMedium(isVirtual, interfaceType)
                };

                // Each adapter gets the generic capability first; Wlan, Ethernet and Wwan then add
                // one more, and Virtual adds none.
                networkInfo.Capability.Add("Network Card");

                networkDataEx.Info = networkInfo;

                // Fill the Capability based on Physical Medium
                switch (networkInfo.PhysicalMedium)

                {
                    case PhysicalMedium.Wlan:
                        networkInfo.Capability.Add("Wireless");
                        break;
                    case PhysicalMedium.Ethernet:
                        networkInfo.Capability.Add("Ethernet");
                        break;
                    case PhysicalMedium.Wwan:
                        networkInfo.Capability.Add("Wwan");
                        break;
                    default:
                        break;
                }

                // The bool result is ignored: dynamic failures are logged inside, and the adapter
                // is still returned with its static fields.
                FillNetworkDynamicInfo(networkDataEx.Info, adapterObj);
                return networkDataEx;
            }
            catch (Exception exception)
            {
                // A failure here drops only this adapter; GetAllNetworkInfo logs its id and moves
                // on to the next one.
                _log.Error(NetworkDiagnostic.ErrorMessage).Debug(exception);
                return null;
            }
        }

        /// <summary>
        /// Retrieve all Network Dynamic data
        /// </summary>
        /// <param name="networkInfo"> The network info. </param>
        /// <param name="adapterObj"> The adapter. </param>
        private bool FillNetworkDynamicInfo(NetworkDeviceInfo networkInfo, ManagementBaseObject adapterObj)
        {
            try
            {
                string deviceName = string.Empty;
                // Only a MediaConnectState of 1 counts as connected; any other value gives false.
                networkInfo.ConnectionStatus = (adapterObj.GetValueOrDefault<int>("MediaConnectState") == 1);
                try
                {
                    networkInfo.CurrentSpeedInBps = adapterObj.GetValueOrDefault<ulong>("Speed");
                    // Integer division truncates: 1000000000 gives 1000 and 5500000 gives 5.
                    networkInfo.SpeedInMbps = adapterObj.GetValueOrDefault<long>("Speed") / 1000000L;
                    // Takes no adapter argument, so its value does not depend on which adapter is
                    // being filled.
                    networkInfo.PowerStatus = Common.Utilities.Helpers.PowerStatusHelper.GetCurrentPowerStatus();
                    deviceName = adapterObj.GetValueOrDefault<string>("InterfaceDescription");

                    bool foundInterface = false;
                    foreach (var item in NetworkInterface.GetAllNetworkInterfaces())
                    {
                        // The match succeeds when the WMI interface description equals the .NET
                        // description, ignoring case, so a second adapter of the same model
                        // ("... #2") does not pick up the first one's data. Only the first match
                        // is parsed.
                        if (deviceName.Equals(item.Description, StringComparison.OrdinalIgnoreCase))
                        {
                            foundInterface = true;
                            ParseNetworkInterface(networkInfo, item);
                            ParseInterface(networkInfo, item);
                            // ParseDHCPData has no try of its own, so an exception there reaches
                            // the inner catch below, which skips the radio lookup and returns
                            // false.
                            ParseDHCPData(networkInfo, item, deviceName);
                            break;
                        }
                    }

                    // Without a .NET match these three fields are set explicitly, while
                    // statistics, addresses, the remaining WINS fields and the DHCP details stay
                    // unset.
                    if (!foundInterface)
                    {
                        networkInfo.IPv4Address = string.Empty;
                        networkInfo.WindowsInternetNameServiceAvailability = false;
                        networkInfo.DHCPEnabled = false;
                    }

                    using WlanClient client = new WlanClient(_log); // the WlanClientmust be disposed once completed.
                    // Uses the same equality match against the wireless interfaces. Radio state
                    // stays unset for adapters with no wireless interface.
                    var nic = client.Interfaces.FirstOrDefault(x => deviceName.Equals(x.InterfaceInfo.InterfaceDescription, StringComparison.OrdinalIgnoreCase));
                    if (nic != null)
                    {
                        // Only the first PHY is read, and the radio counts as on when the name of
                        // its software radio state contains "On".
                        networkInfo.RadioOn = nic.RadioState.PhyRadioState[0].Dot11SoftwareRadioState.ToString().Contains("On");
                    }
                }
                catch (Exception exception)
                {
                    // Inner failures log the adapter's description and return false, and fields
                    // already set before the failure are kept.
                    _log.Error(exception.Message).Debug(exception, "Dynamic Data Collection for " + deviceName + " - Network Adapter");
                    return false;
                }
            }
            catch (Exception ex)
            {
                // This catch covers only the steps before the inner try; it logs and falls through
                // to return true.
                _log.Error(ex.Message).Debug(ex, "FillNetworkDynamicInfo: An exception occurred while creating FillNetworkDynamicInfo");
            }

            return true;
        }

        /// <summary>
        /// parse device network interface
        /// </summary>
        /// <param name="networkInfo">network info</param>
        /// <param name="currentInterface">Current network interface</param>
        private void ParseNetworkInterface(NetworkDeviceInfo networkInfo, NetworkInterface currentInterface)
        {
            if (currentInterface == null)
            {
                return;
            }

            try
            {
                UnicastIPAddressInformationCollection unicastIPAddressInformation = currentInterface.GetIPProperties().UnicastAddresses;
                IPInterfaceStatistics stats = currentInterface.GetIPStatistics();

                // Counters are filled before the address check, so an adapter with no unicast
                // addresses still reports traffic.
                networkInfo.NumberOfPacketsReceived = stats.UnicastPacketsReceived;
                networkInfo.NumberOfPacketsSent = stats.UnicastPacketsSent;
                networkInfo.BytesReceived = stats.BytesReceived;
                networkInfo.BytesSent = stats.BytesSent;
                networkInfo.NumberOfOutPacketsDiscarded = stats.OutgoingPacketsDiscarded;
                networkInfo.NumberOfOutPacketsError = stats.OutgoingPacketsWithErrors;
                networkInfo.NumberOfInPacketsDiscarded = stats.IncomingPacketsDiscarded;
                networkInfo.NumberOfInPacketsError = stats.IncomingPacketsWithErrors;
                // The total is the sum of both directions: 1500 bytes received and 500 sent give
                // 2000.
                networkInfo.BytesTotal = stats.BytesReceived + stats.BytesSent;
                if (!unicastIPAddressInformation.Any())
                {
                    return;
                }

                // The mask comes from the last IPv4 entry, whose address is the one reported below.
                networkInfo.IPv4Mask = unicastIPAddressInformation.LastOrDefault(x => x.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)?.IPv4Mask.ToString();

                // Each IPv6 address is appended, so all of them are kept in enumeration order, and
                // addresses of other families are ignored.
                foreach (var item in unicastIPAddressInformation.Select(x => x.Address))
                {
                    if (item.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork) // IPv4 address
                    {
                        _log.Debug($"Device IPv4 Address : {item}");
                        networkInfo.IPv4Address = item.ToString();
                    }
                    else if (item.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6) // IPv6 address
                    {
                        _log.Debug($"Device IPv6 Address : {item}");
                        networkInfo.IPv6Address.Add(item.ToString());
                    }
                }
            }
            catch (Exception exception)
            {
                // The error is logged and swallowed, fields already set are kept, and
                // FillNetworkDynamicInfo goes on to ParseInterface.
                _log.Error(exception.Message).Debug(exception, "ParseNetworkInterface");
            }
        }

        /// <summary>
        /// Parse device network adapter configuration
        /// </summary>
        /// <param name="networkInfo">network info</param>
        private static void ParseDHCPData(NetworkDeviceInfo networkInfo, NetworkInterface currentInterface, string deviceName)
        {
            using DisposableEnumerable<ManagementObject>? mgmtEnumerable = new
                SmarterWmiHelper("Win32_NetworkAdapterConfiguration").Get();
            // With no configuration data the method returns before the lease lifetime loop, so
            // DHCPLeasedTimeInSeconds and DHCPLeaseObtained stay unset.
            if (mgmtEnumerable == null)
            {
                return;
            }

            // Each WMI configuration entry is compared by Description with the adapter's interface
            // description from WMI.
            foreach (var item in mgmtEnumerable)
            {
                // Matches the configuration entry whose Description equals the device name. Every
                // matching entry overwrites the fields before it, but gateways add up across
                // matches.
                if (deviceName.Equals(item.GetValueOrDefault<string>("Description"), StringComparison.OrdinalIgnoreCase))
                {
                    networkInfo.DHCPEnabled = item.GetValueOrDefault<bool>("DHCPEnabled");
                    networkInfo.IPEnabled = item.GetValueOrDefault<bool>("IPEnabled");

                    string? leaseExpires = item.GetValueOrDefault<string>("DHCPLeaseExpires");
                    // An empty lease string leaves the Timestamp null instead of being passed to
                    // the conversion.
                    networkInfo.DHCPLeaseExpiryDataTime = string.IsNullOrEmpty(leaseExpires) ? null : Timestamp.FromDateTime(leaseExpires.ConvertToUtcDateTime());

                    string? leaseObtained = item.GetValueOrDefault<string>("DHCPLeaseObtained");

                    networkInfo.DHCPLeaseObtainedDateTime = string.IsNullOrEmpty(leaseObtained) ? null : Timestamp.FromDateTime(leaseObtained.ConvertToUtcDateTime());

                    networkInfo.DHCPServer = item.GetValueOrDefault<string>("DHCPServer");

                    // Derived from the DHCPServer string just read, so an empty or missing value
                    // gives false.
                    networkInfo.HasDHCPServer = !string.IsNullOrEmpty(networkInfo.DHCPServer);
                    // The as-cast yields null for a missing value or one that is not a string
                    // array, and then no gateway is added.
                    var gateways = item.Properties["DefaultIPGateway"].Value as string[];

                    if (gateways != null)
                    {
                        foreach (string s in gateways)
                        {
                            networkInfo.Gateway.Add(s);
                        }
                    }
                }
            }

            // Each unicast address overwrites both lease fields, so the last one wins: lifetimes
            // of 86400 and then 0 leave 0 and DHCPLeaseObtained false.
            foreach (var info in currentInterface.GetIPProperties().UnicastAddresses)
            {
                networkInfo.DHCPLeasedTimeInSeconds = info.DhcpLeaseLifetime;
                networkInfo.DHCPLeaseObtained = info.DhcpLeaseLifetime != 0;
            }
        }

        /// <summary>
        /// parse device network interface
        /// </summary>
        /// <param name="networkInfo">network info</param>
        /// <param name="currentInterface">Current network interface</param>
        private void ParseInterface(NetworkDeviceInfo networkInfo, NetworkInterface? currentInterface)
        {
            try
            {
                // properties is null only when currentInterface is null, and the check below
                // short-circuits on that before properties is used.
                IPInterfaceProperties properties = currentInterface != null ? currentInterface.GetIPProperties() : null;
                if (currentInterface != null && currentInterface.Supports(NetworkInterfaceComponent.IPv4) &&
                    properties.GetIPv4Properties().UsesWins)
                {
                    _log.Debug("WindowsInternetNameService: AVAILABLE");
                    networkInfo.WindowsInternetNameServiceAvailability = true;

                    // i counts only non-empty addresses, so the first is primary, the second
                    // secondary and each later one overwrites the other slot: with A, B, C and D
                    // the record holds A, B and D.
                    int i = 0;
                    foreach (var item in properties.WinsServersAddresses.Select(x => x?.ToString()))
                    {
                        if (!string.IsNullOrEmpty(item))
                        {
                            switch (i)
                            {
                                case 0:
                                    _log.Debug("Primary WindowsInternetNameService: AVAILABLE");
                                    networkInfo.PrimaryWindowsInternetNameServiceAvailablity = true;
                                    _log.Debug("Primary WindowsInternetNameService Address: " + item);
                                    networkInfo.PrimaryWindowsInternetNameServiceAddress = item;
                                    break;
                                case 1:
                                    _log.Debug("Secondary WindowsInternetNameService: AVAILABLE");
                                    networkInfo.SecondaryWindowsInternetNameServiceAvailablity = true;
                                    _log.Debug("Secondary WindowsInternetNameService Address: " + item);
                                    networkInfo.SecondaryWindowsInternetNameServiceAddress = item;
                                    break;
                                default:
                                    _log.Debug($"Other > [{i}] WindowsInternetNameService Address: {item}");
                                    networkInfo.OtherWindowsInternetNameServiceAddress = item;
                                    break;
                            }

                            i++;
                        }
                    }
                }
                else
                {
                    // Reached for a null interface, one without IPv4 support or one not using
                    // WINS; every WINS flag and address is reset.
                    _log.Debug("WindowsInternetNameService: UNAVAILABLE");
                    networkInfo.WindowsInternetNameServiceAvailability = false;
                    networkInfo.PrimaryWindowsInternetNameServiceAvailablity = false;
                    networkInfo.SecondaryWindowsInternetNameServiceAvailablity = false;
                    networkInfo.OtherWindowsInternetNameServiceAddress = string.Empty;
                    networkInfo.PrimaryWindowsInternetNameServiceAddress = string.Empty;
                    networkInfo.SecondaryWindowsInternetNameServiceAddress = string.Empty;
                }
            }
            catch (Exception exception)
            {
                // The error is logged and swallowed, and fields set before the failure are kept.
                _log.Error(exception.Message).Debug(exception, "ParseInterface");
            }
        }

        /// <summary>
        /// Return a list of current guid and their index.
        /// </summary>
        public List<(string ItemId, uint Index, PhysicalMedium PhysicalMedium)> GetValidItemIds()
        {
            using DisposableEnumerable<ManagementObject>? mgmtEnumerable = new
            SmarterWmiHelper("root\\StandardCimv2", "MSFT_NetAdapter").Get();
            // Returns an empty list when WMI reports no adapters.
            if (mgmtEnumerable?.Any() != true)
            {
                return [];
            }

            // Order by InterfaceOperationalStatus, so that up will be first, then down, then the rest.
            // Also, filter out all the other stuff we don't want.
            List<(string ItemId, uint Index, PhysicalMedium PhysicalMedium)> lst = [];

            // The sort is ascending by operational status, so status 1 (Up) is handled before 2
            // (Down), and the Down check below already sees every Up entry in the list.
            foreach (var adapter in mgmtEnumerable.OrderBy(adapter => adapter.GetValueOrDefault<uint>("InterfaceOperationalStatus")))
            {
                var deviceId = adapter.GetValueOrDefault<string>("PnPDeviceID");
                if (!string.IsNullOrEmpty(deviceId))
                {
                    uint physicalMedium = adapter.GetValueOrDefault<uint>("NdisPhysicalMedium");
                    // This is the same testable rule as IsTestable in CreateNetworkDataEx: the
                    // medium code is in the table and the adapter is not virtual.
                    if (_testablePhysicalMedium.ContainsKey(physicalMedium) &&
                        ! adapter.GetValueOrDefault<bool>("Virtual"))
                    {
                        uint operationStatus = adapter.GetValueOrDefault<uint>("InterfaceOperationalStatus");
                        // Up adapters are always added; a Down one is added only if no listed
                        // ItemId contains its PnP id, and any other status is dropped. Contains
                        // here is a case-sensitive substring test on the prefixed id.
                        if (operationStatus == 1 ||    // Up
                            (operationStatus == 2 && // Down
                                 !(lst.Any(device => device.ItemId.Contains(deviceId)))))
                        {
                            // We only want the first down item,
                            // but they reference different network adapters,
                            // so ignore them if we've already seen the device.
                            // In the "Up" case, this check shouldn't ever have a match,
                            // but in the "down" case, the check is needed.
                            bool isVirtual = adapter.GetValueOrDefault<bool>("Virtual");
                            uint interfaceType = adapter.GetValueOrDefault<uint>("InterfaceType");
                            // isVirtual is always false after the filter above, so the medium here
                            // is Wlan, Ethernet or Wwan.
                            PhysicalMedium medium = GetPhysicalMedium(isVirtual, interfaceType);
                            // This is the same prefix as ItemId in CreateNetworkDataEx, so ids
                            // from both paths agree when the PnP id is not blank.
                            deviceId = "NetworkAdapter_" + deviceId;
                            lst.Add(new(
                                deviceId,
                                adapter.GetValueOrDefault<uint>("InterfaceIndex"),
                                medium));
                        }
                    }
                }
            }

            return lst;
        }

        /// <summary>
        /// The virtual flag takes precedence over the interface type; 71 maps to Wlan, 6 to
        /// Ethernet and any other value to Wwan. Every branch assigns, so Unknown is never
        /// returned.
        /// </summary>
        private PhysicalMedium GetPhysicalMedium(bool isVirtual, uint interfaceType)
        {
            PhysicalMedium medium = PhysicalMedium.Unknown;
            if (isVirtual)
            {
                medium = PhysicalMedium.Virtual;
            }
            else if (interfaceType == 71)
            {
                medium = PhysicalMedium.Wlan;
            }
            else if (interfaceType == 6)
            {
                medium = PhysicalMedium.Ethernet;
            }
            else
            {
                medium = PhysicalMedium.Wwan;
            }

            return medium;
        }
    }
}
