/*
 * Runs network adapter diagnostics as a plugin. CollectData or GetValidItemIds fills _commodityMap
 * with each device's physical medium and adapter index. RunNetworkDiagAsync then walks the
 * requested devices: it skips those whose medium does not match the requested LAN, WLAN or WWAN
 * type and awaits RunTestAsync for the rest, one device at a time. RunTestAsync asks the native
 * wrapper which tests the adapter offers, filters them by the caller's subtests, and runs them. It
 * reports through one mutable ProgressUpdate that is cloned on every report. WLAN runs add an
 * interactive UI step through the UI engine proxy and use netsh to read, restore and delete Wi-Fi
 * profiles. The map, subtest filter, proxy, running overall progress and exception flag are
 * instance fields shared across calls, so item ids must be loaded before a run.
 */
namespace Torritix.GalveVex.Plugins
{
    using Torritix.Client.Framework.Common.Annotations;
    using Torritix.Client.Framework.Interfaces;
    using Torritix.Common.DiagWrapper.Helper;
    using Torritix.GalveVex.Common;
    using Torritix.GalveVex.Common.PluginInterfaces;
    using Torritix.GalveVex.Common.Utilities.BaseClasses;
    using Torritix.GalveVex.Common.Utilities.Extensions;
    using Torritix.GalveVex.Diagnostics.NetworkDiagnostic.DiagWrapper;
    using Torritix.GalveVex.DiagnosticResults;
    using Torritix.GalveVex.Metadata;
    using Torritix.GalveVex.Sdk.Common.Utilities.Logging;
    using Torritix.GalveVex.TelemetryData;
    using Google.Protobuf.WellKnownTypes;
    using System;
    using Enum = System.Enum;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;
    using UIEngine;
    using UIEngine.Models;

    /// <summary>
    /// Registers the class with the plugin host; the identity values come from the constants below
    /// because attribute arguments must be compile-time constants.
    /// </summary>
    [Plugin(Id, Name, Version = Version, Description = Description)]
    public class NetworkDiagnostic : BaseDiagnosticPlugin
    {
        #region Constants

        private const string Id = "{6cc7ab80-b484-4314-945f-518f6b45a9f4}";
        private const string Name = "Network Diagnostics Plugin";
        private const string LogId = "NetDiag";
        private const string Version = "1.0.0.0";
        private const string Description = "Run the network diagnostic test";
        private const string SAEntryAssemblyName = "torritix.galvevex.diagnostics.subagent.dll";
        #endregion Constants

        #region Fields

        /// <summary>
        /// Source of device data for CollectData and GetValidItemIds, created once in the
        /// constructor with the plugin's log.
        /// </summary>
        private INetworkInfoRetriever? _retriever;
        /// <summary>
        /// Backing field for NetworkWrapper; it stays null until something first reads that
        /// property.
        /// </summary>
        private INetworkDiagWrapperHelper? _networkWrapper;
        /// <summary>
        /// Item id to (physical medium, adapter index). CollectData and GetValidItemIds replace it
        /// wholesale; GetItemIdMappedValue, GetSupportedDiagnosticTypes and RunNetworkDiagAsync
        /// index into it. One of the loaders must run first, or those lookups throw on a null map
        /// or a missing key.
        /// </summary>
        private Dictionary<string, Tuple<PhysicalMedium, uint>> _commodityMap;

        internal const string ErrorMessage = "Failure during the Network diagnostic";
        internal const string CollectErrorMessage = "Failure executing the Network Telemetry Data Collection.";
        /// <summary>
        /// Passed as the first argument of InvokeUI when the WLAN branch starts its interactive
        /// step.
        /// </summary>
        internal const string idmName = "NetworkIDM";
        #endregion Fields

        #region Properties

        /// <summary>
        /// The first read stores one NetworkDiagWrapperHelper in _networkWrapper, and every later
        /// read returns that same instance. This includes the cancellation callback in
        /// RunTestAsync, so the cancel flag and the tests act on one wrapper.
        /// </summary>
        private INetworkDiagWrapperHelper NetworkWrapper => LazyInitializer.EnsureInitialized(ref _networkWrapper, () => new NetworkDiagWrapperHelper())!;
        /// <summary>
        /// Replaced from the arguments on every run; the WLAN branch of RunTestAsync is taken only
        /// when this is not null.
        /// </summary>
        private uiEngineServerInterfaces _uiEngineInterfaceProxy;
       
        /// <summary>
        /// Overall percentage reached so far across devices. RunNetworkDiagAsync resets it to 0 per
        /// run, and each device's branch or error path advances it so the next device's progress
        /// starts from there.
        /// </summary>
        private int? lastOverallProgressReported = 0;
        /// <summary>
        /// Subtests requested for the current run; an empty list means no filter and every offered
        /// test runs.
        /// </summary>
        private List<SubTestInfo> subTestInfos = new List<SubTestInfo>();
        /// <summary>
        /// Set by the catch in RunTestAsync and read and cleared in its finally, so an error on one
        /// device does not mark the next one.
        /// </summary>
        bool hasExceptionOccured = false;
        #endregion Properties
        private const int NetworkTestDelayInSeconds = 5;
        #region Constructors

        /// <summary>
        /// Hands the log id and diagnostic Guid to the base constructor, then builds the retriever
        /// with the same log object.
        /// </summary>
        public NetworkDiagnostic(IAgent agent)
            : base(LogId, NetworkDiagnosticInfo.Guid)
        {
            _retriever = new NetworkInfoRetriever(_log);
            _log.Verbose("Constructed NetworkDiagnostic");
        }

        #endregion Constructors

        /// <summary>
        /// Base64-decodes the input and reads the bytes as ASCII, so bytes above 127 come back as
        /// '?'. Input that is not valid Base64 throws FormatException, which the catch in
        /// RunTestAsync reports as an Error result.
        /// </summary>
        private string DecodeFrom64(string encodedData)
        {
            byte[] encodedDataAsBytes
                = System.Convert.FromBase64String(encodedData);
            return System.Text.Encoding.ASCII.GetString(encodedDataAsBytes);
        }
        #region CollectData/CrossRef/GetItemIds

        /// <summary>
        /// Builds the id the native wrapper expects: the value of GetPnpDeviceId, a colon, then the
        /// adapter index from the map. For example, index 3 gives "&lt;pnp id&gt;:3". An unknown
        /// item id throws InvalidOperationException, which RunTestAsync turns into an Error result.
        /// </summary>
        private string GetItemIdMappedValue(string itemId)
        {
            if (!_commodityMap.ContainsKey(itemId))
            {
                throw new InvalidOperationException($"Invalid item id {itemId}");
            }
            return $"{GetPnpDeviceId(itemId)}:{_commodityMap[itemId].Item2}";
        }

        /// <summary>
        /// Collects telemetry for all devices and rebuilds _commodityMap from each record's
        /// PhysicalMedium and AdapterIndex properties. The same map then serves later runs.
        /// </summary>
        public override List<CommodityDataCommonFormat> CollectData(CancellationToken token)
        {
            var commodityData = _retriever.CollectData(token);
            _commodityMap = new Dictionary<string, Tuple<PhysicalMedium, uint>>();
            foreach (var x in commodityData)
            {
                // A missing property or unparsable text makes TryParse return false and leaves the
                // default enum value. That value feeds GetSupportedDiagnosticTypes and the medium
                // match in RunNetworkDiagAsync. The parse is case-sensitive and also accepts
                // numeric strings.
                Enum.TryParse(x.Properties.FirstOrDefault(p => p.Key.Equals(nameof(CommodityData_NET.PhysicalMedium)))?.Value?.FirstOrDefault(), out PhysicalMedium physicalMedium);
                // Same fallback as above: a missing or non-numeric AdapterIndex becomes 0 and ends
                // up in the wrapper id built by GetItemIdMappedValue.
                uint.TryParse(x.Properties.FirstOrDefault(p => p.Key.Equals(nameof(CommodityData_NET.AdapterIndex)))?.Value?.FirstOrDefault(), out uint adapterIndex);
                // The indexer assigns rather than adds, so a repeated DeviceItemId overwrites the
                // earlier entry instead of throwing.
                _commodityMap[x.DeviceItemId] = new Tuple<PhysicalMedium, uint>(physicalMedium, adapterIndex);
            }
            return commodityData;
        }

        /// <summary>
        /// The diagnostic id is not consulted; this reloads the same device list as GetValidItemIds
        /// and refreshes the map as a side effect.
        /// </summary>
        public override List<string> GetItemIds(Guid diagnosticId)
        {
            return GetValidItemIds(CancellationToken.None);
        }

        /// <summary>
        /// Rebuilds the map from the retriever's device list. Distinct drops duplicates as the
        /// device type defines equality. Two different devices with the same ItemId make
        /// ToDictionary throw ArgumentException.
        /// </summary>
        public override List<string> GetValidItemIds(CancellationToken token)
        {
            // Emptying the map first means a failure in the retriever leaves an empty map rather
            // than the previous run's devices.
            _commodityMap = new Dictionary<string, Tuple<PhysicalMedium, uint>>();
            var res = _retriever.GetValidItemIds().Distinct();
            _commodityMap = res.ToDictionary(device => device.ItemId, device => Tuple.Create(device.PhysicalMedium, device.Index));

            return _commodityMap.Keys.ToList();
        }

        /// <summary>
        /// Maps the device's medium to one diagnostic type. NIC gives LAN, WirelessWAN gives WWAN,
        /// NativeWiFi gives WLAN, and anything else gives Unknown, which is logged as an error but
        /// still returned in the list. An item id missing from the map throws KeyNotFoundException.
        /// </summary>
        public override List<Enum> GetSupportedDiagnosticTypes(string itemId)
        {
            var ret = _commodityMap[itemId].Item1 switch
            {
                PhysicalMedium.NIC => NetworkDiagnosticType.LAN,
                PhysicalMedium.WirelessWAN => NetworkDiagnosticType.WWAN,
                PhysicalMedium.NativeWiFi => NetworkDiagnosticType.WLAN,
                _ => NetworkDiagnosticType.Unknown
            };

            if (ret == NetworkDiagnosticType.Unknown)
            {
                _log.Error($"Invalid Physicial Medium {_commodityMap[itemId]} for {itemId}");
            }
            return new List<Enum> { ret };
        }
        /// <summary>
        /// Marks this as the entry point the base diagnostic class dispatches to with the caller's
        /// item ids, arguments, progress sink and token.
        /// </summary>
        [BaseDiagnostic.DiagnosticMethod]
        private async Task<List<DiagnosticsDatatypeItem<NetworkDiagnosticResult>>> RunNetworkDiagAsync(List<string> itemIDs,
               NetworkDiagnosticArguments arguments,
               IProgress<ProgressUpdate> progress,
               CancellationToken cancellationToken)
        {
            
            // Trims each id so ids with stray spaces still match map keys; a null id stays null.
            itemIDs = itemIDs.Select(itemId => itemId?.Trim()).ToList();
            var diagnosticType = arguments.GetDiagnosticType();
            lastOverallProgressReported = 0;
            // Inverse of GetSupportedDiagnosticTypes. An unrecognised type maps to
            // PhysicalMedium.Unknown, so devices reach the loop below only to get a no-device
            // update, unless a device's stored medium is also Unknown.
            var testMedium = diagnosticType switch
            {
                NetworkDiagnosticType.LAN => PhysicalMedium.NIC,
                NetworkDiagnosticType.WLAN => PhysicalMedium.NativeWiFi,
                NetworkDiagnosticType.WWAN => PhysicalMedium.WirelessWAN,
                _ => PhysicalMedium.Unknown
            };

            var datatype = new NetworkDiagnosticResult().Metadata.GetDatatypeGuid();
            // The base class decides which requested ids get tested, given the result datatype and
            // the test name and key; everything below works only on what it returns.
            var networkDevices = base.GetDeviceStatus(datatype, itemIDs, progress, GetTestName(diagnosticType), GetTestKey(diagnosticType))
                .ToList();

            // UI application consumers never get WWAN devices tested. They are removed before the
            // count, so they do not take a share of the progress either.
            if(arguments.DiagConsumer == DiagConsumerEnum.UIApplication)
            {
                networkDevices.RemoveAll(device => _commodityMap[device.itemId].Item1 == PhysicalMedium.WirelessWAN);
            }
            // Nothing to test: return before the subtest filter and UI proxy fields are replaced.
            if (!networkDevices.Any())
            {
                return new List<DiagnosticsDatatypeItem<NetworkDiagnosticResult>>();
            }
            
            // Each run replaces the requested subtests, so a run with none runs every supported
            // test instead of the previous run's filter.
            subTestInfos = arguments.SubTests ?? new List<SubTestInfo>();
            if(arguments.SubTests?.Count > 0)
            {
                _log.Info($"Applied filter on the SubTests");
            }
            // A null proxy is allowed here; a WLAN device then skips the WLAN branch and gets a
            // result with no tests run.
            _uiEngineInterfaceProxy = arguments.UiEngineInterfaceProxy;
            var results = new List<DiagnosticsDatatypeItem<NetworkDiagnosticResult>>();
            // deviceIndex is 1-based, so deviceIndex / totalDeviceCount is the share of progress
            // finished once this device is done.
            int totalDeviceCount = networkDevices.Count();
            int deviceIndex = 1;
            foreach (var networkDevice in networkDevices)
            {
                // Devices of another medium get a no-device update at their share of progress. For
                // example, device 2 of 4 reports 50. lastOverallProgressReported moves to that
                // value so later devices continue from it.
                if (_commodityMap[networkDevice.itemId].Item1 != testMedium)
                {
                    // Send a progress update that no device was found
                    SendNoDeviceProgressUpdate(progress, GetTestName(diagnosticType), GetTestKey(diagnosticType), networkDevice.itemId, (int)((deviceIndex * 100.0) / (totalDeviceCount)));
                    lastOverallProgressReported = (int)((deviceIndex * 100.0) / (totalDeviceCount));
                    _log.Info($"{nameof(RunNetworkDiagAsync)} Device and diagnostic type not matched. {networkDevice.itemId} {testMedium} {_commodityMap[networkDevice.itemId].Item1}");
                    deviceIndex++;
                    continue;
                }
                // RunTestAsync is awaited inside the loop, so devices run one after another; the
                // shared progress and exception fields depend on that order. Each result is
                // stamped with the current UTC time.
                results.Add(new(await RunTestAsync(arguments.GetDiagnosticType(), arguments.DiagConsumer, networkDevice.itemId, progress, deviceIndex, totalDeviceCount, cancellationToken), networkDevice.itemId, DateTimeOffset.UtcNow));
                deviceIndex++;
            }
            return results;

        }

        /// <summary>
        /// True only when both strings are non-empty and equal ignoring case; two empty or null
        /// strings compare as false.
        /// </summary>
        private bool StringEquals(string str1, string str2)
        {
            if(!string.IsNullOrEmpty(str1) && !string.IsNullOrEmpty(str2) )
            {
                return string.Equals(str1, 
                    str2,
                    StringComparison.InvariantCultureIgnoreCase
                    );
            }
            return false;
        }

        /// <summary>
        /// Each type, LAN or not, returns the same test name, because the LAN arm and the default
        /// arm hold identical strings.
        /// </summary>
        private string GetTestName(NetworkDiagnosticType diagnosticType)
        {
            
            return diagnosticType switch
            {
                NetworkDiagnosticType.LAN => "Network - Functional Tests",
                _ => "Network - Functional Tests",
            };
        }

        /// <summary>
        /// As with GetTestName, each type returns the same key.
        /// </summary>
        private string GetTestKey(NetworkDiagnosticType diagnosticType)
        {
            return diagnosticType switch
            {
                NetworkDiagnosticType.LAN => "idiag.network.test",
                _ => "idiag.network.test",
            };
        }

        /// <summary>
        /// Runs netsh wlan show interfaces and returns the text after the first colon on the first
        /// output line containing "SSID". It returns an empty string when no line matches.
        /// RunTestAsync treats an empty result as having no prior network, which suppresses the
        /// connect-back.
        /// </summary>
        private string GetSSIDName()
        {
            // Retrieve the SSID name using the netsh command
            ProcessStartInfo processStartInfo = new ProcessStartInfo();
            processStartInfo.FileName = "netsh.exe";
            processStartInfo.Arguments = $" wlan show interfaces";
            processStartInfo.RedirectStandardOutput = true;
            processStartInfo.RedirectStandardError = true;
            processStartInfo.UseShellExecute = false;
            processStartInfo.CreateNoWindow = true;

            // Start the process
            using Process process = new Process() { StartInfo = processStartInfo };
            process.Start();

            // Read the output of the netsh command 
            var lines = process.StandardOutput.ReadToEnd().Split('\n');
            foreach (var line in lines)
            {
                if (line.Contains("SSID"))
                {
                    var fields = line.Split(':');
                    // Only the part between the first and second colon is kept, so any text after
                    // a further colon is dropped.
                    return fields[1].Trim();//return the SSID 
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Reconnects the adapter to a named Wi-Fi profile and sets that profile to connect
        /// automatically. Any exception is logged at debug level and swallowed, so the finally
        /// block in RunTestAsync carries on with reporting and profile cleanup.
        /// </summary>
        private void ConnectToSSID(string ssid)
        {
            try
            {
                // Quotes are stripped so the name stays a single quoted argument on the netsh
                // command line.
                var quotedSsid = ssid.Replace("\"", string.Empty);
                ProcessStartInfo processStartInfo = new ProcessStartInfo();
                processStartInfo.FileName = "netsh.exe";
                processStartInfo.Arguments = $" wlan connect name=\"" + quotedSsid + "\"";
                processStartInfo.RedirectStandardOutput = true;
                processStartInfo.RedirectStandardError = true;
                processStartInfo.UseShellExecute = false;
                processStartInfo.CreateNoWindow = true;

                // Start the process
                using Process process = new Process() { StartInfo = processStartInfo };
                process.Start();
                process.WaitForExit();
                
                // Set to automatically connect to the SSID
                processStartInfo.Arguments = $" wlan set profileparameter name=\"" + quotedSsid + "\" connectionmode=auto";
                // The same Process object is started again; its StartInfo is the object changed
                // just above, so this run uses the profileparameter arguments.
                process.Start();
                process.WaitForExit();
            }
            catch (Exception e)
            {
                _log.Debug($"Exception in connecting back to existing SSID: " + e.Message);

            }
        }

        /// <summary>
        /// Runs every selected test for one device and returns its overall result. LAN runs for any
        /// consumer. WLAN runs only with a UI proxy. WWAN runs only for the consumer value checked
        /// in its branch. Otherwise no test runs and the result keeps its default of false.
        /// </summary>
        private async Task<NetworkDiagnosticResult>
               RunTestAsync(NetworkDiagnosticType diagnosticType,
                            DiagConsumerEnum diagConsumer,
                            string itemId,
                            IProgress<ProgressUpdate> progress,
                            int deviceIndex,
                            int totalDeviceCount,
                            CancellationToken cancellationToken)
        {
            // ssidName is the test network, existingSSID the network before the test, and the flag
            // says whether finally must reconnect. They live outside the task body so the finally
            // block can read them.
            string ssidName = string.Empty;
            string existingSSID = string.Empty;
            bool wifiTestSSIDConnectBack = false;

            // Result starts as false with an empty string; only EvaluateOverallResult in finally
            // changes that, unless the WLAN failure path sets ResultString itself.
            var result = new NetworkDiagnosticResult
            {
                DiagnosticType = diagnosticType,
                OverallResult = new DiagnosticResult { Iteration = 1, TotalIterations = 1, Result = false, ResultString = string.Empty }
            };
            // A single ProgressUpdate is mutated for every test. Each report sends a Clone so
            // receivers keep a snapshot that later mutations do not change.
            var progressData = new ProgressUpdate { OverallProgress = 0, TestName = GetTestName(diagnosticType), TestKey = GetTestKey(diagnosticType), Progress = 0, ErrorCodeDescription = string.Empty, StartTime = Timestamp.FromDateTimeOffset(DateTimeOffset.UtcNow), Duration = null!, Result = ResultType.Unknown, ResultKey = GetMappedResultKey(ResultType.Unknown), DeviceId = itemId };

            _log.Debug($"Start running test {diagnosticType}");

            // Progress callback for the native wrapper: merges the wrapper's data into
            // progressData and reports a clone.
            Action<CallbackData> callbackData = cbd =>
            {
                HandleDiagnosticProgressUpdate(cbd, progressData);

                progress?.Report(progressData.Clone());
            };

            // Passing the token to Task.Run means a token already cancelled before the body starts
            // makes the returned task cancelled, and the await throws instead of returning a
            // result.
            return await Task.Run(async () =>
            {
                // Collects one result key per test, plus a Fail key per requested subtest the
                // adapter does not offer. The finally block evaluates them into the overall
                // result.
                List<string> testResults = new List<string>();
                // Cancellation reaches the wrapper only through this flag, which is cleared first so
                // an earlier cancelled run does not cancel this one. The registration is disposed
                // when the task body ends. Tests already running in the wrapper are not
                // interrupted from here; the loops check the token between tests.
                NetworkWrapper.SetCancelFlag(false);
                using var cancelRegistration = cancellationToken.Register(() => NetworkWrapper.SetCancelFlag(true));
                try
                {
                    _log.Debug($"{nameof(NetworkDiagnostic)}: Starting execution of {nameof(RunTestAsync)}: {progressData.OverallProgress}% done");

                    RunTestCallback callBack = new RunTestCallback(callbackData);
                    // An empty string means no UI status yet; the poll loop in the WLAN branch
                    // waits until it changes.
                    string lastResult = "";
                    // Throws for an id not in the map; the catch below reports that as an Error
                    // result for this device.
                    string itemIdMappedValue = GetItemIdMappedValue(itemId);
                    int testNumber = 0;
                    if (diagnosticType == NetworkDiagnosticType.LAN)
                    {
                        // The LAN tests this adapter offers, in the order they will run.
                        var lanDiagnostics = NetworkWrapper.GetDiagnostics(GetTestName(diagnosticType), COMMODITY_TYPE.COMMODITY_NETWORK_LAN, itemIdMappedValue);
                        if (subTestInfos?.Count > 0)
                        {
                            // A second query is kept unfiltered, because lanDiagnostics is
                            // narrowed on the next line but the not-supported check needs the full
                            // set.
                            var lanSupportedDiagnosticInfo = NetworkWrapper.GetDiagnostics(GetTestName(diagnosticType), COMMODITY_TYPE.COMMODITY_NETWORK_LAN, itemIdMappedValue);
                            // Keeps only offered tests whose key matches a requested subtest,
                            // ignoring case. For example, requested keys a and x on an adapter
                            // offering A and B run only A, and x is reported as not supported.
                            lanDiagnostics = lanDiagnostics.Where(lanSupportedTests => subTestInfos.Any(subtestConfig => string.Equals(subtestConfig.Key, lanSupportedTests.DiagTestKey, StringComparison.OrdinalIgnoreCase))).ToList();
                            _log.Info($"Apply filter on the SubTests");
                            foreach (var subTestInfo in subTestInfos)
                            {
                                var diagErrorCode = string.Empty;
                                // A requested subtest key the adapter does not offer is counted as
                                // Fail in the verdict and reported as NotApplicable. The key match
                                // ignores case, as the filter above does.
                                if (!lanSupportedDiagnosticInfo.Where(s => string.Equals(s.DiagTestKey, subTestInfo.Key, StringComparison.OrdinalIgnoreCase)).Any())
                                {
                                    diagErrorCode = "NotSupported";
                                    testResults.Add(GetMappedResultKey(ResultType.Fail));
                                    SendNotSupportedProgressUpdate(progress, "NotApplicable", subTestInfo.Key, diagErrorCode, "NotApplicable");
                                }
                            }
                        }

                        foreach (var diagnosticInfo in lanDiagnostics)
                        {
                            // Incremented before use, so testNumber is 1-based; the progress
                            // formula and the last-test check below rely on that.
                            testNumber++;
                            progressData.StartTime = Timestamp.FromDateTimeOffset(DateTimeOffset.UtcNow);
                            progressData.TestName = diagnosticInfo.DiagTestName;
                            progressData.TestKey = diagnosticInfo.DiagTestKey;
                            progressData.StatusCode = diagnosticInfo.DiagId;
                            progressData.REKey = diagnosticInfo.REKey;
                            progressData.Progress = 0;
                            progressData.Result = ResultType.None;
                            progressData.Duration = null!;
                            
                            // Announces the test start at 0% with no result before it runs.
                            progress?.Report(progressData.Clone());

                            // Cancellation is checked only between tests. Once it is requested,
                            // each remaining test is recorded as Skip without calling the wrapper.
                            if (!cancellationToken.IsCancellationRequested)
                            {
                                // The wrapper returns an integer status that is cast straight to
                                // ResultType.
                                progressData.Result = (ResultType)NetworkWrapper.Run(diagnosticInfo.SubTestId, itemIdMappedValue);
                                progressData.ResultKey = GetMappedResultKey(progressData.Result);
                            }
                            else
                            {
                                progressData.Result = ResultType.Skip;
                                progressData.ResultKey = GetMappedResultKey(progressData.Result);
                            }

                            testResults.Add(progressData.ResultKey);
                            progressData.Duration = Timestamp.FromDateTimeOffset(DateTimeOffset.UtcNow) - progressData.StartTime;
                            progressData.StatusCode = diagnosticInfo.DiagId;
                            progressData.Progress = 100;
                            // Adds this device's fraction of all tests to the progress reached
                            // before it. With 4 tests, 2 devices and a start of 0, the third test
                            // gives 0 + (int)(3/8*100) = 37 and the fourth gives 50. Truncation
                            // can leave the total short of 100.
                            progressData.OverallProgress = lastOverallProgressReported + (int)((testNumber) * 1.0 / (lanDiagnostics.Count * totalDeviceCount) * 100.0);
                            if (testNumber == lanDiagnostics.Count)
                            {
                                // Marks completion on the last test except when this is the last
                                // device and progress is still short of 100. For example, 3
                                // devices with one test each reach 33, 66, then 99. The finally
                                // block then raises the last one to 100 and reports completion
                                // itself.
                                if (!(deviceIndex >= totalDeviceCount &&
                                    progressData.OverallProgress != 100))
                                {
                                    progressData.IsDiagnosticCompleted = true;
                                }
                            }
                            progress?.Report(progressData.Clone());
                            
                        }
                        // Carries the device's final progress forward so the next device's formula
                        // starts from it.
                        testNumber = 0;
                        lastOverallProgressReported = progressData.OverallProgress;
                    }
                    // Run Wireless test
                    else if (diagnosticType == NetworkDiagnosticType.WLAN && _uiEngineInterfaceProxy != null)
                    {
                        // Read before any test runs, so the network the adapter was on can be
                        // restored and its profile left alone in finally.
                        existingSSID = GetSSIDName();
                        ResultType testResult = ResultType.Skip;
                        var wlanTestsToRun = NetworkWrapper.GetDiagnostics(GetTestName(diagnosticType), COMMODITY_TYPE.COMMODITY_NETWORK_WIFI, itemIdMappedValue);

                        if (subTestInfos?.Count > 0)
                        {
                            // Unfiltered copy for the not-supported check, as in the LAN branch.
                            var wlanSupportedTests = NetworkWrapper.GetDiagnostics(GetTestName(diagnosticType), COMMODITY_TYPE.COMMODITY_NETWORK_WIFI, itemIdMappedValue);
                            wlanTestsToRun = wlanTestsToRun.Where(wlanSupportedTests => subTestInfos.Any(subtestConfig => string.Equals(subtestConfig.Key, wlanSupportedTests.DiagTestKey, StringComparison.OrdinalIgnoreCase))).ToList();
                            _log.Info($"Apply filter on the SubTests");
                            foreach (var subTestInfo in subTestInfos)
                            {
                                var diagErrorCode = string.Empty;
                                // Same rule as in the LAN branch: an unoffered key counts as Fail
                                // and is reported as NotApplicable.
                                if (!wlanSupportedTests.Where(s => string.Equals(s.DiagTestKey, subTestInfo.Key, StringComparison.OrdinalIgnoreCase)).Any())
                                {
                                    diagErrorCode = "NotSupported";
                                    testResults.Add(GetMappedResultKey(ResultType.Fail));
                                    SendNotSupportedProgressUpdate(progress, "NotApplicable", subTestInfo.Key, diagErrorCode, "NotApplicable");
                                }
                            }
                            _log.Info($"Applyed filter on the SubTests");
                        }
                        // Only interactive tests start here, and the break at the end stops after
                        // the first one. The non-interactive tests run only inside the pass path,
                        // after the interactive step succeeds.
                        foreach (var diagnosticInfo in wlanTestsToRun)
                        {
                            if (!diagnosticInfo.IsInteractive)
                            {
                                continue;
                            }
                            // Post-increment, so runIndex is zero-based while testNumber already
                            // counts this test. The progress formulas below therefore use runIndex
                            // + 1.
                            int runIndex = testNumber++;
                            progressData.StartTime = Timestamp.FromDateTimeOffset(DateTimeOffset.UtcNow);
                            progressData.TestName = diagnosticInfo.DiagTestName;
                            progressData.TestKey = diagnosticInfo.DiagTestKey;
                            progressData.StatusCode = diagnosticInfo.DiagId;
                            progressData.REKey = diagnosticInfo.REKey;
                            progressData.Progress = 0;
                            progressData.Result = ResultType.None;
                            progressData.Duration = null!;
                            
                            progress?.Report(progressData.Clone());

                            // If cancellation is requested, the test is recorded as Skip. Progress
                            // jumps straight to the device's full share, for example 50 for device
                            // 2 of 4, and completion is reported. Then the loop continues, so no
                            // UI step is shown.
                            if (cancellationToken.IsCancellationRequested)
                            {
                                progressData.Result = ResultType.Skip;
                                progressData.ResultKey = GetMappedResultKey(progressData.Result);
                                testResults.Add(progressData.ResultKey);
                                progressData.Progress = 100;
                                progressData.StatusCode = diagnosticInfo.DiagId;
                                progressData.Duration = Timestamp.FromDateTimeOffset(DateTimeOffset.UtcNow) - progressData.StartTime;
                                progressData.OverallProgress = (int)((deviceIndex) * 1.0 / totalDeviceCount * 100.0);
                                lastOverallProgressReported = progressData.OverallProgress;
                                progressData.IsDiagnosticCompleted = true;
                                progress?.Report(progressData.Clone());
                                continue;
                            }

                            // Prepare param list
                            var paramList = new List<SubTestParam>();

                            // Consume params
                            if (diagConsumer == DiagConsumerEnum.GalveVexWinUI)
                            {
                                // Parameters are gathered only for the consumer value checked just
                                // above and only when a subtest filter exists; otherwise the UI
                                // gets an empty list.
                                if (subTestInfos?.Count > 0)
                                {
                                    // The filter above kept only tests whose key is among the
                                    // requested subtests, so a match exists here. Two requested
                                    // entries with the same key, ignoring case, make
                                    // SingleOrDefault throw, and the catch reports an Error.
                                    var subTestInfo = subTestInfos.SingleOrDefault(x => string.Equals(x.Key, diagnosticInfo.DiagTestKey, StringComparison.OrdinalIgnoreCase));

                                    // For scan test, get SSID name
                                    if (diagnosticInfo.DiagTestKey.Contains("ssidscantest"))
                                    {
                                        // Each parameter of the scan test is copied into
                                        // paramList. A parameter named password is Base64-decoded
                                        // first, and the decoded value is written back onto the
                                        // parameter object itself.
                                        foreach (var param in subTestInfo.Parameters)
                                        {
                                            if (param.Name.Equals("password", StringComparison.InvariantCultureIgnoreCase))
                                            {
                                                param.Value = DecodeFrom64(param.Value);
                                            }
                                            if (param.Name.Equals("ssid name", StringComparison.InvariantCultureIgnoreCase))
                                            {
                                                // The requested network name is kept for the
                                                // connect-back decision below and for profile
                                                // deletion in finally.
                                                ssidName = param.Value;
                                                System.Console.WriteLine($"Existing SSID: " + existingSSID);
                                            }

                                            paramList.Add(new SubTestParam
                                            {
                                                Name = param.Name,
                                                Value = param.Value
                                            });
                                        }
                                    }
                                }
                            }

                            // A connect-back is scheduled only when both names are known and
                            // differ. This comparison is case-sensitive, unlike the wait check
                            // after a pass.
                            if (!string.IsNullOrWhiteSpace(ssidName) &&
                                !string.IsNullOrWhiteSpace(existingSSID) &&
                                ssidName != existingSSID)
                                wifiTestSSIDConnectBack = true;


                            // Hands the test to the UI engine with the mapped device id and the
                            // gathered parameters; the outcome is read separately by polling
                            // below.
                            await _uiEngineInterfaceProxy.InvokeUI(idmName, 0, itemIdMappedValue, paramList, cancellationToken);
                            if (!string.IsNullOrEmpty(ssidName))
                            {
                                System.Console.WriteLine($"Attempt to auto-connect to SSID: {ssidName}");
                            }
                            // Polls until GetTestStatus returns a non-empty string, and takes that
                            // first status as the test's outcome.
                            while (lastResult == "")
                            {
                                lastResult = await _uiEngineInterfaceProxy.GetTestStatus();
                            }
                            // ResultType comes from mapping the status text, while ResultKey keeps
                            // the raw status string, which is what goes into testResults.
                            testResult = GetMappedResultType(lastResult);
                            progressData.Result = testResult;
                            progressData.ResultKey = lastResult;

                            // Any status containing "Passed" takes the pass path; every other
                            // status, including "Aborted", takes the failure path.
                            if (lastResult.Contains(@"Passed"))
                            {
                                // Cleared so that only an SSIDName reported by the UI result list
                                // names the profile deleted in finally. If the list has none, no
                                // profile is deleted.
                                ssidName = String.Empty;
                                var profileSetResult = await _uiEngineInterfaceProxy.GetTestResultList();
                                if (profileSetResult?.Count > 0)
                                {
                                    foreach (var entry in profileSetResult)
                                    {
                                        if (!string.IsNullOrWhiteSpace(entry))
                                        {
                                            System.Console.WriteLine($"Attempt to set Wireless band protocol: ");
                                            // Each entry holds semicolon-separated fields. The
                                            // field containing SSIDName sets ssidName and the
                                            // others are echoed to the console. For example,
                                            // "SSIDName:X;Other:Y" sets ssidName to "X" and prints
                                            // the Other field.
                                            var results = entry.Split(';');
                                            foreach (string data in results)
                                            {
                                                if (data.Contains(@"SSIDName"))
                                                {
                                                    var fields = data.Split(':');
                                                    // The value after the first colon, untrimmed;
                                                    // anything after a second colon is dropped.
                                                    ssidName = fields[1];

                                                    System.Console.WriteLine($"Successfully connected to SSID: {ssidName}");
                                                }
                                                else
                                                {
                                                    System.Console.WriteLine($"\t{data}");
                                                }
                                            }
                                        }
                                    }
                                }
                                // Waits 10 seconds before the non-interactive tests when there was
                                // no prior network, or when the UI reported a network different
                                // from the prior one, ignoring case.
                                if (String.IsNullOrEmpty(existingSSID) ||
                                    (!string.IsNullOrEmpty(ssidName) &&
                                    !existingSSID.Equals(ssidName, StringComparison.InvariantCultureIgnoreCase)))
                                {
                                    await Task.Delay(TimeSpan.FromSeconds(10));
                                }

                                progressData.StatusCode = diagnosticInfo.DiagId;
                                progressData.Progress = 100;
                                progressData.Duration = Timestamp.FromDateTimeOffset(DateTimeOffset.UtcNow) - progressData.StartTime;
                                // The interactive test's share of the device's progress. With 3
                                // tests, 1 device and a start of 0, this gives (int)(1/3*100) =
                                // 33.
                                progressData.OverallProgress = lastOverallProgressReported + (int)((runIndex + 1) * 1.0 / (wlanTestsToRun.Count * totalDeviceCount) * 100.0);
                                testResults.Add(progressData.ResultKey);

                                progress?.Report(progressData.Clone());
                                // Runs every non-interactive test of the list in list order,
                                // whether it came before or after the interactive test in that
                                // list.
                                foreach (var wlanTest in wlanTestsToRun)
                                {
                                    if (wlanTest.IsInteractive)
                                    {
                                        continue;
                                    }

                                    // Same numbering as the interactive test, so the progress for
                                    // this test counts the interactive one already done.
                                    runIndex = testNumber++;
                                    progressData.StartTime = Timestamp.FromDateTimeOffset(DateTimeOffset.UtcNow);
                                    progressData.TestName = wlanTest.DiagTestName;
                                    progressData.TestKey = wlanTest.DiagTestKey;
                                    progressData.StatusCode = wlanTest.DiagId;
                                    progressData.REKey = wlanTest.REKey;
                                    progressData.Progress = 0;
                                    progressData.Result = ResultType.None;
                                    progressData.Duration = null!;
                                    
                                    progress?.Report(progressData.Clone());

                                    // Same cancellation rule as the LAN loop: later tests become
                                    // Skip without calling the wrapper.
                                    if (!cancellationToken.IsCancellationRequested)
                                    {
                                        progressData.Result = (ResultType)NetworkWrapper.Run(wlanTest.SubTestId, itemIdMappedValue);
                                        progressData.ResultKey = GetMappedResultKey(progressData.Result);
                                    }
                                    else
                                    {
                                        progressData.Result = ResultType.Skip;
                                        progressData.ResultKey = GetMappedResultKey(progressData.Result);
                                    }

                                    testResults.Add(progressData.ResultKey);
                                    progressData.StatusCode = wlanTest.DiagId;
                                    progressData.Progress = 100;
                                    // Continuing the example of 3 tests on 1 device, the two
                                    // non-interactive tests bring progress to 66 and then 100.
                                    progressData.OverallProgress = lastOverallProgressReported + (int)((runIndex + 1) * 1.0 / (wlanTestsToRun.Count * totalDeviceCount) * 100.0);
                                    // testNumber counts the interactive test plus every
                                    // non-interactive test run here. It equals
                                    // wlanTestsToRun.Count only after the last one, which is when
                                    // the completion rule applies.
                                    if (testNumber == wlanTestsToRun.Count)
                                    {
                                        // Same completion rule as the LAN branch; when it leaves
                                        // the flag unset on the last device, finally raises
                                        // progress to 100.
                                        if (!(deviceIndex >= totalDeviceCount &&
                                            progressData.OverallProgress != 100))
                                        {
                                            progressData.IsDiagnosticCompleted = true;
                                        }
                                    }
                                    progress?.Report(progressData.Clone());
                                    
                                }
                            }
                            else
                            {
                                // On any non-pass status, the UI engine is queried for error codes
                                // before the failure is recorded.
                                await _uiEngineInterfaceProxy.GetTestErrorCodes();

                                // Reports "Test canceled" when the token was cancelled during the
                                // UI step, otherwise the raw UI status.
                                result.OverallResult.ResultString = cancellationToken.IsCancellationRequested ? @"Test canceled" : lastResult;

                                progressData.Duration = Timestamp.FromDateTimeOffset(DateTimeOffset.UtcNow) - progressData.StartTime;
                                // Only the exact, case-sensitive status "Aborted" becomes Skip.
                                // Any other failure keeps the raw status as its result key, set
                                // after the poll.
                                if (string.Equals(lastResult, @"Aborted"))
                                {
                                    progressData.Result = ResultType.Skip;
                                    progressData.ResultKey = GetMappedResultKey(progressData.Result);
                                }
                                testResults.Add(progressData.ResultKey);
                                progressData.Progress = 100;
                                progressData.StatusCode = diagnosticInfo.DiagId;
                                progressData.Duration = Timestamp.FromDateTimeOffset(DateTimeOffset.UtcNow) - progressData.StartTime;
                                // The failure path ends this device, so progress jumps to its full
                                // share and no non-interactive test runs.
                                progressData.OverallProgress = (int)((deviceIndex) * 1.0 / (totalDeviceCount) * 100.0);
                                lastOverallProgressReported = progressData.OverallProgress;
                                progressData.IsDiagnosticCompleted = true;
                                progress?.Report(progressData.Clone());
                            }
                            // At most one interactive test runs per device, whichever branch it
                            // took.
                            break;
                        }
                        // Carries this device's progress forward, as in the LAN branch.
                        testNumber = 0;
                        lastOverallProgressReported = progressData.OverallProgress;
                    }
                    else if (diagConsumer == DiagConsumerEnum.GalveVexWinUI && diagnosticType == NetworkDiagnosticType.WWAN)
                    {
                        // UI application consumers never reach this branch, because
                        // RunNetworkDiagAsync has already removed WWAN devices for them.
                        var wwanTestsToRun = NetworkWrapper.GetDiagnostics(GetTestName(diagnosticType), COMMODITY_TYPE.COMMODITY_NETWORK_WWAN, itemIdMappedValue);

                        if (subTestInfos?.Count > 0)
                        {
                            // Unfiltered copy for the not-supported check, as in the other
                            // branches.
                            var wwanSupportedTests = NetworkWrapper.GetDiagnostics(GetTestName(diagnosticType), COMMODITY_TYPE.COMMODITY_NETWORK_WWAN, itemIdMappedValue);
                            wwanTestsToRun = wwanTestsToRun.Where(wwanSupportedTests => subTestInfos.Any(subtestConfig => string.Equals(subtestConfig.Key, wwanSupportedTests.DiagTestKey, StringComparison.OrdinalIgnoreCase))).ToList();
                            _log.Info($"Apply filter on the SubTests");
                            foreach (var subTestInfo in subTestInfos)
                            {
                                var diagErrorCode = string.Empty;
                                if (!wwanSupportedTests.Where(s => string.Equals(s.DiagTestKey, subTestInfo.Key, StringComparison.OrdinalIgnoreCase)).Any())
                                {
                                    diagErrorCode = "NotSupported";
                                    testResults.Add(GetMappedResultKey(ResultType.Fail));
                                    SendNotSupportedProgressUpdate(progress, "NotApplicable", subTestInfo.Key, diagErrorCode, "NotApplicable");
                                }
                            }
                        }
                        foreach (var diagnosticInfo in wwanTestsToRun)
                        {
                            testNumber++;
                            progressData.StartTime = Timestamp.FromDateTimeOffset(DateTimeOffset.UtcNow);
                            progressData.TestName = diagnosticInfo.DiagTestName;
                            progressData.TestKey = diagnosticInfo.DiagTestKey;
                            progressData.StatusCode = diagnosticInfo.DiagId;
                            progressData.REKey = diagnosticInfo.REKey;
                            progressData.Progress = 0;
                            progressData.Result = ResultType.None;
                            progressData.Duration = null!;
                            
                            progress?.Report(progressData.Clone());

                            // Null when no subtest filter exists. It is only dereferenced inside
                            // the count check below, where the filter guarantees a matching entry.
                            var subTestInfo = subTestInfos.SingleOrDefault(x => string.Equals(x.Key, diagnosticInfo.DiagTestKey, StringComparison.OrdinalIgnoreCase));
                            // For the signal strength test, a signalstrengththreshold parameter is
                            // pushed into the wrapper before the test runs. A non-integer value is
                            // logged and the wrapper's threshold is left unchanged.
                            if (diagnosticInfo.DiagTestKey.Contains("signalstrengthtest"))
                            {
                                if (subTestInfos?.Count > 0)
                                {
                                    foreach (var param in subTestInfo.Parameters)
                                    {
                                        if (param.Name.Equals("signalstrengththreshold", StringComparison.InvariantCultureIgnoreCase))
                                        {
                                            if (int.TryParse(param.Value, out int paramValue))
                                            {
                                                _log.Debug($"Setting signal strength threshold parameter: {NetworkWrapper.SetSigStrengthThreshold(paramValue)}");
                                            }
                                            else
                                            {
                                                _log.Debug($"Could not parse signal strength parameter, will fallback to default value");
                                            }
                                        }
                                    }
                                }
                            }
                            // Same cancellation and result mapping as the LAN loop.
                            if (!cancellationToken.IsCancellationRequested)
                            {
                                progressData.Result = (ResultType)NetworkWrapper.Run(diagnosticInfo.SubTestId, itemIdMappedValue);
                                progressData.ResultKey = GetMappedResultKey(progressData.Result);
                            }
                            else
                            {
                                progressData.Result = ResultType.Skip;
                                progressData.ResultKey = GetMappedResultKey(progressData.Result);
                            }

                            testResults.Add(progressData.ResultKey);
                            progressData.Duration = Timestamp.FromDateTimeOffset(DateTimeOffset.UtcNow) - progressData.StartTime;
                            progressData.StatusCode = diagnosticInfo.DiagId;
                            progressData.Progress = 100;
                            // Same progress formula as the LAN branch, using the WWAN test count.
                            progressData.OverallProgress = lastOverallProgressReported + (int)((testNumber) * 1.0 / (wwanTestsToRun.Count * totalDeviceCount) * 100.0);

                            // Same completion rule as the other branches.
                            if (testNumber == wwanTestsToRun.Count)
                            {
                                if (!(deviceIndex >= totalDeviceCount &&
                                    progressData.OverallProgress != 100))
                                {
                                    progressData.IsDiagnosticCompleted = true;
                                }
                            }
                            progress?.Report(progressData.Clone());
                        }
                        testNumber = 0;
                        lastOverallProgressReported = progressData.OverallProgress;
                    }
                }
                catch (Exception e)
                {
                    // Graceful failure catch
                    progressData.Result = ResultType.Error;
                    progressData.ResultKey = GetMappedResultKey(progressData.Result);
                    // An error ends the device at its full share of progress, for example 50 for
                    // device 1 of 2. hasExceptionOccured tells finally to report an Error
                    // completion instead of evaluating the test results.
                    lastOverallProgressReported = (int)(deviceIndex * 1.0 / totalDeviceCount * 100.0);
                    hasExceptionOccured = true;
                    // The exception message goes into the description carried by the Error report
                    // that finally sends.
                    progressData.ErrorCodeDescription = "Network Diagnostic Failed: " + e.Message;
                    _log.Error(ErrorMessage).Debug(progressData.ErrorCodeDescription);
                }
                finally
                {
                    // Runs even after an exception, so the adapter goes back to the network it was
                    // on before the WLAN test switched it.
                    if (wifiTestSSIDConnectBack)
                    {
                        System.Console.WriteLine($"Connecting back to SSID: " + existingSSID);
                        ConnectToSSID(existingSSID);
                    }
                    // On the last device, progress short of 100 is raised to 100 and completion is
                    // reported, unless an error occurred; the error report below handles that case
                    // instead.
                    if (deviceIndex == totalDeviceCount)
                    {
                        if (progressData.OverallProgress != 100 && !hasExceptionOccured)
                        {
                            progressData.OverallProgress = 100;
                            progressData.IsDiagnosticCompleted = true;
                            progress?.Report(progressData.Clone());
                        }
                    }
                    // Evaluates the collected keys into the result string and flag. With no keys,
                    // for example when no branch ran, the result keeps its default of false.
                    if (testResults.Count != 0 && !hasExceptionOccured)
                    {
                        (result.OverallResult.ResultString, result.OverallResult.Result) = BaseDiagnostic.EvaluateOverallResult(testResults);
                    }
                    // After an error, completion is reported as Error at the progress set in
                    // catch, and the overall result is evaluated from that single Error key. The
                    // flag is then cleared for the next device.
                    if (hasExceptionOccured)
                    {
                        progressData.OverallProgress = lastOverallProgressReported;
                        progressData.Result = ResultType.Error;
                        progressData.ResultKey = GetMappedResultKey(progressData.Result);
                        progressData.IsDiagnosticCompleted = true;
                        progress?.Report(progressData.Clone());
                        (result.OverallResult.ResultString, result.OverallResult.Result) = BaseDiagnostic.EvaluateOverallResult(new List<string>() { progressData.ResultKey });
                        hasExceptionOccured = false;
                    }
                    // Deletes the Wi-Fi profile named by ssidName. It runs only when a name came
                    // from the test parameters or from the UI result list, and it differs from the
                    // network the adapter was on before the test, whose profile is the user's own.
                    if (!String.IsNullOrEmpty(ssidName) && ssidName != existingSSID)
                    {
                        _log.Debug("Deleting the wlan profile created or used..");
                        ProcessStartInfo processStartInfo = new ProcessStartInfo();
                        processStartInfo.FileName = "netsh.exe";
                        // Quotes are stripped so the profile name stays one quoted netsh argument;
                        // the call blocks until netsh exits.
                        processStartInfo.Arguments = $" wlan delete profile name=\"" + ssidName.Replace("\"", string.Empty) + "\"";
                        processStartInfo.RedirectStandardOutput = true;
                        processStartInfo.RedirectStandardError = true;
                        processStartInfo.UseShellExecute = false;
                        processStartInfo.CreateNoWindow = true;
                        using Process process = new Process() { StartInfo = processStartInfo };
                        process.Start();
                        process.WaitForExit();
                        _log.Debug("Deleting the wlan profile done..");
                        System.Console.WriteLine($"Deleting the SSID profile: " + ssidName);
                    }
                    _log.Info($"{nameof(NetworkDiagnostic)}: Completed execution of {nameof(RunTestAsync)}: {progressData.OverallProgress}% done with result {result.OverallResult.ResultString}");
                }
                // Returned from inside Task.Run, so the caller's await receives it once cleanup
                // and reporting in finally are done.
                return result;
            }, cancellationToken);

        }


        #endregion
    }
}
