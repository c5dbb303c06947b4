/*
 * Checks the plug-in's telemetry and item listing against the default machine file and edits of
 * it. The tests cover which adapters CollectData reports, how their properties are written as
 * strings, where IP data comes from, which adapters are testable, their order in GetItemIds, and
 * each item's diagnostic type. Property returns the value list of the record's single property
 * with the given key, and it fails if that key is missing or repeated.
 */
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using Torritix.GalveVex.Common;
using Torritix.GalveVex.DiagnosticResults;
using Torritix.GalveVex.Sdk.Common;
using static NetworkDiagnostic.Tests.TestHost;

namespace NetworkDiagnostic.Tests;

public class TelemetryTests
{
    private static List<string> Property(CommodityDataCommonFormat record, string key) => record.Properties.Single(p => p.Key == key).Value;

    [Fact]
    public void CollectData_ReportsEachAdapterThatWmiAndSetupApiList()
    {
        var records = Start().CollectData(CancellationToken.None);

        // Five adapter entries give five records; the wired device appears twice because its
        // second entry repeats it, and only GetItemIds drops the repeat.
        Assert.Equal([Wired, Wifi, Wwan, @"NetworkAdapter_ROOT\VMS_MP\0000", Wired], records.Select(r => r.DeviceItemId));
        var wired = records[0];
        Assert.True(wired.IsTestable);
        Assert.Equal(CommodityType.EthernetCard, wired.CommodityType);
        Assert.Equal(["00:1A:2B:3C:4D:5E"], Property(wired, "MACAddress"));
        Assert.Equal(["Network Card", "Ethernet"], Property(wired, "Capability"));
        Assert.Equal(["True"], Property(wired, "ConnectionStatus"));
        Assert.Equal(["1000"], Property(wired, "SpeedInMbps"));
        Assert.Equal(["12.19.2.45"], Property(wired, "DriverVersion"));
        // Timestamps are written as JSON strings with their quotes, while numbers and booleans
        // appear as plain text, such as 1000 and True.
        Assert.Equal(["\"2026-12-14T07:30:00Z\""], Property(wired, "DHCPLeaseObtainedDateTime"));
        Assert.Equal(["192.0.2.1"], Property(wired, "Gateway"));
        Assert.Equal(["AC"], Property(wired, "PowerStatus"));
        Assert.Equal(["True"], Property(records[1], "RadioOn"));
        Assert.Equal(CommodityType.WirelessCard, records[1].CommodityType);
        Assert.Equal(CommodityType.WirelessCard, records[2].CommodityType);
        Assert.Equal(["Wwan"], Property(records[2], "PhysicalMedium"));
        Assert.False(records[3].IsTestable);
        Assert.Equal(CommodityType.NetworkCard, records[3].CommodityType);
    }

    [Fact]
    public void CollectData_TakesIpDataAndTheIPv4MaskFromTheMatchingNetworkInterface()
    {
        // Uses the test machine's real loopback interface as the network interface that the first
        // adapter should match by description.
        var loopback = NetworkInterface.GetAllNetworkInterfaces().First(i => i.NetworkInterfaceType == NetworkInterfaceType.Loopback);
        var ipv4 = loopback.GetIPProperties().UnicastAddresses.Last(a => a.Address.AddressFamily == AddressFamily.InterNetwork);

        const string SecondWifi = "Intel(R) Wi-Fi 6 AX201 160MHz #2";

        var records = Start(m =>
        {
            var adapters = Adapters(m);
            adapters[0]!["InterfaceDescription"] = loopback.Description;
            // The " #2" suffix makes the fifth adapter's description differ from the loopback's,
            // so it must not pick up the loopback's addresses.
            adapters[4]!["InterfaceDescription"] = $"{loopback.Description} #2";
            var wifi = adapters[1]!.DeepClone();
            wifi["InterfaceDescription"] = SecondWifi;
            adapters.Add(wifi);
            m["WlanInterfaces"]!.AsArray().Add(new JsonObject { ["InterfaceGuid"] = Guid.NewGuid().ToString(), ["InterfaceDescription"] = SecondWifi, ["RadioState"] = "Off" });
        }).CollectData(CancellationToken.None);

        Assert.Equal([ipv4.Address.ToString()], Property(records[0], "IPv4Address"));
        Assert.Equal([ipv4.IPv4Mask.ToString()], Property(records[0], "IPv4Mask"));
        // A second adapter of the same model ("... #2") gets its own data, not the first one's.
        Assert.Equal([""], Property(records[4], "IPv4Address"));
        // The added copy of the Wi-Fi adapter has its own Wlan interface, so it reads Off while
        // the original reads On.
        Assert.Equal(["False"], Property(records[5], "RadioOn"));
    }

    [Fact]
    public void GetItemIds_ListsTestableAdaptersUpBeforeDownWithoutRepeatingADevice()
    {
        // Of the five entries, the virtual one is not testable and the second wired entry repeats
        // a device, which leaves three ids.
        Assert.Equal([Wired, Wifi, Wwan], Start().GetItemIds(Guid.Empty));
    }

    [Fact]
    public void GetItemIds_SortsByOperationalStatusSoADownEntryListedFirstIsDropped()
    {
        // The down duplicate moved to the front must not win: sorting by operational status puts
        // the up wired entry first, so the down one is the repeat that is dropped.
        var plugin = Start(m =>
        {
            var adapters = Adapters(m);
            var down = adapters[4]!;
            adapters.RemoveAt(4);
            adapters.Insert(0, down);
        });

        Assert.Equal([Wired, Wifi, Wwan], plugin.GetItemIds(Guid.Empty));
    }

    [Fact]
    public void GetSupportedDiagnosticTypes_FollowsEachItemsMedium()
    {
        var plugin = Start();

        var types = plugin.GetItemIds(Guid.Empty).Select(id => plugin.GetSupportedDiagnosticTypes(id).Single());

        Assert.Equal([NetworkDiagnosticType.LAN, NetworkDiagnosticType.WLAN, NetworkDiagnosticType.WWAN], types.Cast<NetworkDiagnosticType>());
    }

    [Fact]
    public void TestableRule_LeavesOutVirtualAdaptersAndMediaOutsideTheTable()
    {
        var plugin = Start(m =>
        {
            Adapters(m)[3]!["InterfaceOperationalStatus"] = 1;
            // Bringing the virtual adapter up still leaves it untestable, and medium value 10,
            // which is outside the table, makes the Wi-Fi adapter untestable too.
            Adapters(m)[1]!["NdisPhysicalMedium"] = 10;
        });

        Assert.Equal([Wired, Wwan], plugin.GetItemIds(Guid.Empty));
        var records = plugin.CollectData(CancellationToken.None);
        Assert.False(records.Single(r => r.DeviceItemId == Wifi).IsTestable);
        Assert.False(records.Single(r => r.DeviceItemId.Contains("VMS_MP")).IsTestable);
    }

    [Fact]
    public void CollectData_SkipsAnAdapterWithNoSetupApiDevice()
    {
        // Deletes the second SetupAPI device in the machine file's first Devices list, so the
        // Wi-Fi adapter has no device and gets no record.
        var plugin = Start(m => m["Devices"]!.AsObject().First().Value!.AsArray().RemoveAt(1));

        Assert.DoesNotContain(plugin.CollectData(CancellationToken.None), r => r.DeviceItemId == Wifi);
    }

    [Fact]
    public void AMachineWithNoAdapter_GivesNoRecordsAndNoItemIds()
    {
        var plugin = Start(m => Adapters(m).Clear());

        Assert.Empty(plugin.CollectData(CancellationToken.None));
        Assert.Empty(plugin.GetItemIds(Guid.Empty));
    }
}
