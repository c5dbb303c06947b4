/*
 * Contract for cancellable collection of commodity data and for listing valid item ids, each with
 * an index and physical medium.
 */
using System.Collections.Generic;
using System.Threading;

namespace Torritix.GalveVex.Plugins;

public interface INetworkInfoRetriever
{
    List<Common.CommodityDataCommonFormat> CollectData(CancellationToken cancellationToken);
    List<(string ItemId, uint Index, Torritix.GalveVex.TelemetryData.PhysicalMedium PhysicalMedium)> GetValidItemIds();
}
