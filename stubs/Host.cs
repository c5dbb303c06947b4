// Stand-in for the diagnostics host and its SDK: the plug-in attribute, the agent, the log, the
// base classes the plug-in derives from, the commodity record and the metadata ids. A plain
// stand-in of the host program, not a rebuild of it.
using System.Collections;
using System.Reflection;
using Torritix.GalveVex.Common.Utilities.Extensions;
using Torritix.GalveVex.Diagnostics.NetworkDiagnostic.DiagWrapper;
using Torritix.GalveVex.DiagnosticResults;
using Torritix.GalveVex.Sdk.Common;
using Torritix.GalveVex.Sdk.Common.Utilities.Logging;
using Torritix.GalveVex.Sdk.Metadata;

namespace Torritix.Client.Framework.Common.Annotations
{
    [AttributeUsage(AttributeTargets.Class)]
    public class PluginAttribute(string id, string name) : Attribute
    {
        public string Id { get; } = id;
        public string Name { get; } = name;
        public string Version { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
    }
}

namespace Torritix.Client.Framework.Interfaces
{
    /// <summary>The host's agent, handed to each plug-in it creates.</summary>
    public interface IAgent
    {
    }
}

namespace Torritix.GalveVex.Sdk.Common.Utilities.Logging
{
    public interface IDtpLog
    {
        IDtpLog Error(string text);
        IDtpLog Debug(string text);
        IDtpLog Debug(Exception exception);
        IDtpLog Debug(Exception exception, string text);
        IDtpLog Info(string text);
        IDtpLog Verbose(string text);
    }

    /// <summary>Writes each line to standard error, tagged with its log id and level.</summary>
    public class DtpLog(string logId) : IDtpLog
    {
        private IDtpLog Write(string level, string text)
        {
            Console.Error.WriteLine($"[{logId}] {level}: {text}");
            return this;
        }

        public IDtpLog Error(string text) => Write("Error", text);
        public IDtpLog Debug(string text) => Write("Debug", text);
        public IDtpLog Debug(Exception exception) => Write("Debug", exception.ToString());
        public IDtpLog Debug(Exception exception, string text) => Write("Debug", $"{text}: {exception}");
        public IDtpLog Info(string text) => Write("Info", text);
        public IDtpLog Verbose(string text) => Write("Verbose", text);
    }
}

namespace Torritix.GalveVex.Sdk.Common
{
    public enum CommodityType
    {
        Unknown,
        EthernetCard,
        WirelessCard,
        NetworkCard
    }
}

namespace Torritix.GalveVex.Sdk.Metadata
{
    /// <summary>Describes the data type of a diagnostic result.</summary>
    public class DatatypeMetadata(Guid datatypeGuid)
    {
        public Guid DatatypeGuid { get; } = datatypeGuid;
    }
}

namespace Torritix.GalveVex.Metadata
{
    public static class NetworkDiagnosticInfo
    {
        public static readonly Guid Guid = new("3f2a9d61-5c1e-4b7a-9e0d-8a4c2b1f6e57");
    }
}

namespace Torritix.GalveVex.Common.Utilities.Extensions
{
    public static class MetadataExtensions
    {
        public static Guid GetDatatypeGuid(this DatatypeMetadata metadata) => metadata.DatatypeGuid;
    }
}

namespace Torritix.GalveVex.Common
{
    public class CommodityProperty
    {
        public string Key { get; set; } = string.Empty;
        public List<string> Value { get; set; } = [];
    }

    /// <summary>The host's common record of one commodity (device) and its telemetry.</summary>
    public class CommodityDataCommonFormat
    {
        public string DeviceItemId { get; set; } = string.Empty;
        public bool IsTestable { get; set; }
        public CommodityType CommodityType { get; set; }
        public List<CommodityProperty> Properties { get; set; } = [];

        /// <summary>Builds the record, with one property, named as the field, for every field of the info.</summary>
        public static CommodityDataCommonFormat GetCommonType(DatatypeMetadata metadata, object info, string itemId, bool isTestable, CommodityType commodityType)
        {
            return new CommodityDataCommonFormat
            {
                DeviceItemId = itemId,
                IsTestable = isTestable,
                CommodityType = commodityType,
                Properties = info.GetType().GetProperties().Select(p => new CommodityProperty
                {
                    Key = p.Name,
                    Value = p.GetValue(info) switch
                    {
                        null => [],
                        string s => [s],
                        IEnumerable items => items.Cast<object>().Select(i => i.ToString() ?? string.Empty).ToList(),
                        var v => [v.ToString() ?? string.Empty]
                    }
                }).ToList()
            };
        }
    }
}

namespace Torritix.GalveVex.Common.Utilities.Helpers
{
    public static class PowerStatusHelper
    {
        /// <summary>The machine's power source, as the machine file gives it.</summary>
        public static string GetCurrentPowerStatus() => Stubs.Machine.Section("PowerStatus")?.GetString() ?? "Unknown";
    }
}

namespace Torritix.GalveVex.Common.Utilities.BaseClasses
{
    public static class BaseDiagnostic
    {
        /// <summary>Marks the method the host runs a diagnostic through.</summary>
        [AttributeUsage(AttributeTargets.Method)]
        public class DiagnosticMethodAttribute : Attribute
        {
        }

        // Outcomes from best to worst.
        private static readonly string[] Severity = ["Passed", "NotApplicable", "Skipped", "Aborted", "None", "Unknown", "Failed", "Error"];

        /// <summary>The worst outcome among the result keys, and whether every key is a pass.</summary>
        public static (string, bool) EvaluateOverallResult(List<string> results)
        {
            string worst = results.MaxBy(r => Array.IndexOf(Severity, r) is int i && i < 0 ? Severity.Length : i) ?? "Unknown";
            return (worst, results.Count > 0 && results.All(r => r == "Passed"));
        }
    }

    /// <summary>The host's base of a diagnostic plug-in.</summary>
    public abstract class BaseDiagnosticPlugin
    {
        private const string ItemIdPrefix = "NetworkAdapter_";

        private static readonly Dictionary<ResultType, string> ResultKeys = new()
        {
            { ResultType.Unknown, "Unknown" }, { ResultType.None, "None" }, { ResultType.Pass, "Passed" }, { ResultType.Fail, "Failed" },
            { ResultType.Skip, "Skipped" }, { ResultType.Error, "Error" }, { ResultType.NotApplicable, "NotApplicable" }
        };

        protected readonly IDtpLog _log;

        protected BaseDiagnosticPlugin(string logId, Guid diagnosticId)
        {
            _log = new DtpLog(logId);
        }

        public abstract List<Torritix.GalveVex.Common.CommodityDataCommonFormat> CollectData(CancellationToken token);
        public abstract List<string> GetItemIds(Guid diagnosticId);
        public abstract List<string> GetValidItemIds(CancellationToken token);
        public abstract List<Enum> GetSupportedDiagnosticTypes(string itemId);

        /// <summary>
        /// Runs the plug-in's diagnostic method as the host does: the method marked
        /// [BaseDiagnostic.DiagnosticMethod], called with the item ids, the arguments, the progress
        /// sink and the token.
        /// </summary>
        public async Task<List<T>> RunDiagnosticAsync<T>(List<string> itemIds, object arguments, IProgress<ProgressUpdate> progress, CancellationToken token)
        {
            MethodInfo method = GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .Single(m => m.IsDefined(typeof(BaseDiagnostic.DiagnosticMethodAttribute)));
            return await (Task<List<T>>)method.Invoke(this, [itemIds, arguments, progress, token])!;
        }

        public record DeviceStatus(string itemId);

        /// <summary>The requested items the plug-in lists; each one it does not is reported.</summary>
        protected IEnumerable<DeviceStatus> GetDeviceStatus(Guid datatype, List<string> itemIds, IProgress<ProgressUpdate> progress, string testName, string testKey)
        {
            List<string> valid = GetValidItemIds(CancellationToken.None);
            foreach (string itemId in itemIds)
            {
                if (valid.Contains(itemId))
                {
                    yield return new DeviceStatus(itemId);
                }
                else
                {
                    Report(progress, testName, testKey, itemId, null, "Device not found", GetMappedResultKey(ResultType.NotApplicable));
                }
            }
        }

        protected void SendNoDeviceProgressUpdate(IProgress<ProgressUpdate> progress, string testName, string testKey, string itemId, int overallProgress) =>
            Report(progress, testName, testKey, itemId, overallProgress, "No device of this type", GetMappedResultKey(ResultType.NotApplicable));

        protected void SendNotSupportedProgressUpdate(IProgress<ProgressUpdate> progress, string testName, string testKey, string errorCode, string resultKey) =>
            Report(progress, testName, testKey, string.Empty, null, errorCode, resultKey);

        private void Report(IProgress<ProgressUpdate> progress, string testName, string testKey, string itemId, int? overallProgress, string error, string resultKey)
        {
            progress?.Report(new ProgressUpdate
            {
                TestName = testName,
                TestKey = testKey,
                DeviceId = itemId,
                Progress = 100,
                OverallProgress = overallProgress,
                ErrorCodeDescription = error,
                Result = GetMappedResultType(resultKey),
                ResultKey = resultKey,
                IsDiagnosticCompleted = overallProgress >= 100
            });
        }

        protected string GetMappedResultKey(ResultType result) => ResultKeys[result];

        protected ResultType GetMappedResultType(string resultKey) =>
            resultKey == "Aborted" ? ResultType.Skip : ResultKeys.FirstOrDefault(k => k.Value == resultKey).Key;

        protected void HandleDiagnosticProgressUpdate(CallbackData data, ProgressUpdate update)
        {
            update.Progress = data.Progress;
        }

        protected string GetPnpDeviceId(string itemId) =>
            itemId.StartsWith(ItemIdPrefix, StringComparison.Ordinal) ? itemId[ItemIdPrefix.Length..] : itemId;
    }
}
