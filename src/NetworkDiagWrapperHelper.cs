/*
 * Forwards diagnostic calls to one DiagWrapper created in the constructor and kept for the
 * helper's lifetime, so run, result, cancel and threshold calls all act on the same wrapper state.
 * Results are read back from that wrapper after Run, either as raw text or converted to
 * DiagResultInfo records. Item ids are parsed from the wrapper's configuration text, and
 * diagnostics requests are routed by commodity type to the matching network interface.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Torritix.Common.DiagWrapper.Helper;
using Torritix.GalveVex.Common.PluginInterfaces;
using Torritix.GalveVex.Common.Utilities.Helpers;
using NetworkDiag;

namespace Torritix.GalveVex.Plugins
{

    internal class NetworkDiagWrapperHelper : EmptyDiagWrapperHelper, INetworkDiagWrapperHelper
    {
        private readonly DiagWrapper _wrapper;

        public NetworkDiagWrapperHelper()
        {
            _wrapper = new DiagWrapper();
        }

        public override string GetResultsString()
        {
            return _wrapper.TestResults;
        }

        public override List<string> GetValidItemIds()
        {
            // Since '.' stops at line breaks and the first group is greedy, each configuration
            // line yields its last two comma-separated fields, e.g. "a,b,c,d" gives "c,d"; lines
            // with fewer than two commas yield nothing.
            Regex itemRegex = new Regex(".*,(.*,.*)");
            List<string> validDeviceIds = itemRegex.Matches(_wrapper.GetConfiguration()).Select(m => m.Groups[1]?.Value).ToList();

            return validDeviceIds;
        }

        public override STATUSCODE Run(int testCase, string itemId)
        {
            return _wrapper.RunTest(testCase, itemId);
        }

        public override bool Run(int testCase, string itemId, RunTestCallback RunTestcb)
        {
            return _wrapper.RunTest(testCase, itemId, RunTestcb);
        }

        public override List<DiagResultInfo> GetResultList()
        {
            // Each tuple from the wrapper maps field by field, in order, onto a DiagResultInfo.
            var results = _wrapper.GetResultList().Select(info => new DiagResultInfo(info.Item1, info.Item2, info.Item3, info.Item4, info.Item5)).ToList();
            return results;
        }

        public override List<DIAGNOSTIC_INFO> GetDiagnostics(string diagType, COMMODITY_TYPE commodityType, string deviceId)
        {
            // Only wired, wireless, mobile-broadband and Bluetooth adapters are accepted; any other
            // commodity type throws before the wrapper is called.
            if (COMMODITY_TYPE.NIC != commodityType && COMMODITY_TYPE.WLAN != commodityType && COMMODITY_TYPE.Bluetooth != commodityType && COMMODITY_TYPE.COMMODITY_NETWORK_WWAN != commodityType)
            {
                throw new InvalidOperationException($"Invalid commodity type {commodityType}");
            }

            if (commodityType.Equals(COMMODITY_TYPE.NIC))
            {
                return _wrapper.GetNetworkDiagnostics(NETWORKINTERFACE.NIC);
            }
            if (commodityType.Equals(COMMODITY_TYPE.WLAN))
            {
                return _wrapper.GetNetworkDiagnostics(NETWORKINTERFACE.WLAN);
            }
            if (commodityType.Equals(COMMODITY_TYPE.COMMODITY_NETWORK_WWAN))
            {
                return _wrapper.GetNetworkDiagnostics(NETWORKINTERFACE.WWAN);
            }

            // Bluetooth is the only type left after the check and the three branches above.
            return _wrapper.GetNetworkDiagnostics(NETWORKINTERFACE.BLUETOOTH);
        }

        public override void SetCancelFlag(bool flag)
        {
            _wrapper.SetCancelFlag(flag);
        }

        public bool SetSigStrengthThreshold(int ssThreshold)
        {
            return _wrapper.SetSigStrengthThreshold(ssThreshold);
        }
    }
}
