// Stand-in for the host SDK's diagnostic result, progress and argument types
// (Torritix.GalveVex.DiagnosticResults).
using Google.Protobuf.WellKnownTypes;
using Torritix.GalveVex.Sdk.Metadata;
using UIEngine;
using UIEngine.Models;

namespace Torritix.GalveVex.DiagnosticResults
{
    public enum NetworkDiagnosticType
    {
        Unknown,
        LAN,
        WLAN,
        WWAN
    }

    /// <summary>A test's outcome; the native library's STATUSCODE shares these values.</summary>
    public enum ResultType
    {
        Unknown = 0,
        Pass = 1,
        Fail = 2,
        Skip = 3,
        Error = 4,
        None = 5,
        NotApplicable = 6
    }

    public enum DiagConsumerEnum
    {
        UIApplication,
        GalveVexWinUI
    }

    public class DiagnosticResult
    {
        public int Iteration { get; set; }
        public int TotalIterations { get; set; }
        public bool Result { get; set; }
        public string ResultString { get; set; } = string.Empty;
    }

    public class NetworkDiagnosticResult
    {
        public NetworkDiagnosticType DiagnosticType { get; set; }
        public DiagnosticResult OverallResult { get; set; } = new();
        public DatatypeMetadata Metadata { get; } = new(new Guid("b5e0c7a2-4d3f-4e8b-a1c6-2f9d7e3b8a40"));
    }

    public class ProgressUpdate
    {
        public string TestName { get; set; } = string.Empty;
        public string TestKey { get; set; } = string.Empty;
        public string DeviceId { get; set; } = string.Empty;
        public int Progress { get; set; }
        public int? OverallProgress { get; set; }
        public ResultType Result { get; set; }
        public string ResultKey { get; set; } = string.Empty;
        public string ErrorCodeDescription { get; set; } = string.Empty;
        public int StatusCode { get; set; }
        public string REKey { get; set; } = string.Empty;
        public Timestamp? StartTime { get; set; }
        public Duration? Duration { get; set; }
        public bool IsDiagnosticCompleted { get; set; }

        public ProgressUpdate Clone() => (ProgressUpdate)MemberwiseClone();
    }

    /// <summary>What the host hands the diagnostic method.</summary>
    public class NetworkDiagnosticArguments
    {
        public NetworkDiagnosticType DiagnosticType { get; set; }
        public DiagConsumerEnum DiagConsumer { get; set; }
        public List<SubTestInfo>? SubTests { get; set; }
        public uiEngineServerInterfaces? UiEngineInterfaceProxy { get; set; }

        public NetworkDiagnosticType GetDiagnosticType() => DiagnosticType;
    }

    public class DiagnosticsDatatypeItem<T>(T result, string itemId, DateTimeOffset time)
    {
        public T Result { get; } = result;
        public string ItemId { get; } = itemId;
        public DateTimeOffset Time { get; } = time;
    }
}
