/*
 * Holds one network device's identifier, collection time, device info and whether it may be
 * tested.
 */
using Torritix.GalveVex.TelemetryData;
using System;

namespace Torritix.GalveVex.Plugins;

public class NetworkDataEx
{
    public string ItemId { get; set; }
    public DateTimeOffset CollectionTime { get; set; }
    public NetworkDeviceInfo Info { get; set; }
    public bool IsTestable { get; init; }
}
