// Stand-in for the native network test library (NetworkDiag) and its managed helper types
// (Torritix.Common.DiagWrapper.Helper, the plug-in interface of the wrapper helper, and the test
// callback's payload). A plain stand-in of a device's tests: the tests of each interface, their
// time and their status come from the machine file's "NativeTests".
using System.Text.Json;
using NetworkDiag;
using Stubs;
using Torritix.Common.DiagWrapper.Helper;
using Torritix.GalveVex.Diagnostics.NetworkDiagnostic.DiagWrapper;

namespace Torritix.GalveVex.Diagnostics.NetworkDiagnostic.DiagWrapper
{
    /// <summary>The payload of the native library's test callback.</summary>
    public class CallbackData
    {
        public int Progress { get; set; }
    }
}

namespace Torritix.Common.DiagWrapper.Helper
{
    /// <summary>A native test's status; its values line up with ResultType.</summary>
    public enum STATUSCODE
    {
        UNKNOWN = 0,
        PASS = 1,
        FAIL = 2,
        SKIP = 3,
        ERROR = 4
    }

    public enum COMMODITY_TYPE
    {
        NIC = 0,
        COMMODITY_NETWORK_LAN = NIC,
        WLAN = 1,
        COMMODITY_NETWORK_WIFI = WLAN,
        Bluetooth = 2,
        COMMODITY_NETWORK_WWAN = 3
    }

    public delegate void RunTestCallback(CallbackData data);

    public record DiagResultInfo(int SubTestId, string TestKey, string ItemId, STATUSCODE Status, string Message);

    public class DIAGNOSTIC_INFO
    {
        public string DiagTestName { get; set; } = string.Empty;
        public string DiagTestKey { get; set; } = string.Empty;
        public int DiagId { get; set; }
        public string REKey { get; set; } = string.Empty;
        public int SubTestId { get; set; }
        public bool IsInteractive { get; set; }
    }

    /// <summary>A wrapper helper that offers no tests; device helpers override what they serve.</summary>
    public class EmptyDiagWrapperHelper
    {
        public virtual string GetResultsString() => string.Empty;
        public virtual List<string> GetValidItemIds() => [];
        public virtual STATUSCODE Run(int testCase, string itemId) => STATUSCODE.UNKNOWN;
        public virtual bool Run(int testCase, string itemId, RunTestCallback RunTestcb) => false;
        public virtual List<DiagResultInfo> GetResultList() => [];
        public virtual List<DIAGNOSTIC_INFO> GetDiagnostics(string diagType, COMMODITY_TYPE commodityType, string deviceId) => [];
        public virtual void SetCancelFlag(bool flag)
        {
        }
    }
}

namespace Torritix.GalveVex.Common.PluginInterfaces
{
    public interface INetworkDiagWrapperHelper
    {
        List<DIAGNOSTIC_INFO> GetDiagnostics(string diagType, COMMODITY_TYPE commodityType, string deviceId);
        STATUSCODE Run(int testCase, string itemId);
        void SetCancelFlag(bool flag);
        bool SetSigStrengthThreshold(int ssThreshold);
    }
}

namespace NetworkDiag
{
    public enum NETWORKINTERFACE
    {
        NIC,
        WLAN,
        BLUETOOTH,
        WWAN
    }

    /// <summary>
    /// The native library's managed face. A test entry holds Name, Key, DiagId, REKey, SubTestId,
    /// Interactive, Seconds and Status (a STATUSCODE name); an entry with SignalStrength passes
    /// when that strength reaches the threshold, and one with Throws fails with that message.
    /// </summary>
    public class DiagWrapper
    {
        public const int DefaultSigStrengthThreshold = 30;

        private volatile bool _cancel;
        private int _sigStrengthThreshold = DefaultSigStrengthThreshold;
        private readonly List<(int, string, string, STATUSCODE, string)> _results = [];

        public string TestResults => string.Join(Environment.NewLine, _results.Select(r => $"{r.Item2} {r.Item3}: {r.Item4} {r.Item5}"));

        /// <summary>One line per device tested: "Adapter,pnp id,adapter index".</summary>
        public string GetConfiguration() =>
            string.Join(Environment.NewLine, _results.Select(r => r.Item3).Distinct().Select(item =>
            {
                int colon = item.LastIndexOf(':');
                return $"Adapter,{item[..colon]},{item[(colon + 1)..]}";
            }));

        public List<(int, string, string, STATUSCODE, string)> GetResultList() => [.. _results];

        public List<DIAGNOSTIC_INFO> GetNetworkDiagnostics(NETWORKINTERFACE networkInterface) =>
            Machine.Items(Machine.Section("NativeTests"), networkInterface.ToString()).Select(t => new DIAGNOSTIC_INFO
            {
                DiagTestName = t.Text("Name") ?? string.Empty,
                DiagTestKey = t.Text("Key") ?? string.Empty,
                DiagId = int.Parse(t.Text("DiagId") ?? "0"),
                REKey = t.Text("REKey") ?? string.Empty,
                SubTestId = int.Parse(t.Text("SubTestId") ?? "0"),
                IsInteractive = t.Text("Interactive") == "True"
            }).ToList();

        public void SetCancelFlag(bool flag) => _cancel = flag;

        public bool SetSigStrengthThreshold(int ssThreshold)
        {
            if (ssThreshold < 0 || ssThreshold > 100)
            {
                return false;
            }
            _sigStrengthThreshold = ssThreshold;
            return true;
        }

        /// <summary>Runs the test for its time, stopping early once the cancel flag is set.</summary>
        public STATUSCODE RunTest(int subTestId, string itemId)
        {
            JsonElement? section = Machine.Section("NativeTests");
            JsonElement test = Enum.GetNames<NETWORKINTERFACE>().SelectMany(i => Machine.Items(section, i))
                .First(t => t.Text("SubTestId") == subTestId.ToString());
            string key = test.Text("Key") ?? string.Empty;
            if (test.Text("Throws") is string error)
            {
                throw new InvalidOperationException(error);
            }

            DateTime end = DateTime.UtcNow.AddSeconds(double.Parse(test.Text("Seconds") ?? "0"));
            while (!_cancel && DateTime.UtcNow < end)
            {
                Thread.Sleep(10);
            }

            STATUSCODE status;
            string message = string.Empty;
            if (_cancel)
            {
                status = STATUSCODE.SKIP;
                message = "Cancelled";
            }
            else if (test.Text("SignalStrength") is string strength)
            {
                status = int.Parse(strength) >= _sigStrengthThreshold ? STATUSCODE.PASS : STATUSCODE.FAIL;
                message = $"Signal strength {strength}, threshold {_sigStrengthThreshold}";
            }
            else
            {
                status = Enum.Parse<STATUSCODE>(test.Text("Status") ?? nameof(STATUSCODE.UNKNOWN), true);
            }
            _results.Add((subTestId, key, itemId, status, message));
            return status;
        }

        public bool RunTest(int subTestId, string itemId, RunTestCallback callback)
        {
            STATUSCODE status = RunTest(subTestId, itemId);
            callback(new CallbackData { Progress = 100 });
            return status == STATUSCODE.PASS;
        }
    }
}
