// The host's part: points the stand-ins at a machine file, creates the plug-in as the
// diagnostics host does, prints its telemetry and item ids, and runs a diagnostic request.
using System.Text.Json;
using System.Text.Json.Serialization;
using Stubs;
using Torritix.Client.Framework.Interfaces;
using Torritix.GalveVex.DiagnosticResults;
using Torritix.GalveVex.Metadata;
using Torritix.GalveVex.Plugins;
using UIEngine;
using UIEngine.Models;

// Runs the network diagnostic plug-in from the command line as the diagnostics host would, after
// loading the machine file. With one argument it prints each telemetry record and every item id
// with its diagnostic types. With a second argument, a request JSON file, it skips the telemetry
// and runs that request through a scripted UI engine, console progress and an optional timed
// cancellation. It then prints what the UI engine was asked, and either each item's verdict or a
// cancelled line. Too few arguments give exit code 2; everything else gives 0.
if (args.Length < 1)
{
    Console.Error.WriteLine("usage: Example <machine.json> [request.json]");
    return 2;
}

Machine.Load(args[0]);
var plugin = new NetworkDiagnostic(new HostAgent());

if (args.Length < 2)
{
    Console.WriteLine("== Telemetry");
    foreach (var record in plugin.CollectData(CancellationToken.None))
    {
        Console.WriteLine($"{record.DeviceItemId}  testable={record.IsTestable}  type={record.CommodityType}");
        foreach (var property in record.Properties)
        {
            Console.WriteLine($"    {property.Key} = {string.Join(", ", property.Value)}");
        }
    }
}

Console.WriteLine("== Item ids");
// Listed even when a request follows, because these ids are the devices the run uses when the
// request names no ItemIds.
List<string> itemIds = plugin.GetItemIds(NetworkDiagnosticInfo.Guid);
foreach (string itemId in itemIds)
{
    Console.WriteLine($"{itemId}  {string.Join(", ", plugin.GetSupportedDiagnosticTypes(itemId))}");
}
if (args.Length < 2)
{
    return 0;
}

// With the string enum converter, the request names its enums as text, for example "LAN" or
// "UIApplication".
var options = new JsonSerializerOptions { Converters = { new JsonStringEnumConverter() } };
var request = JsonSerializer.Deserialize<Request>(File.ReadAllText(args[1]), options)!;
// A request without a Ui section still gets a UI engine object, answering with an empty status and
// empty lists.
var ui = new uiEngineServerInterfaces(request.Ui?.Status ?? string.Empty, request.Ui?.Results ?? [], request.Ui?.ErrorCodes ?? []);
var arguments = new NetworkDiagnosticArguments
{
    DiagnosticType = request.DiagnosticType,
    DiagConsumer = request.Consumer,
    SubTests = request.SubTests,
    UiEngineInterfaceProxy = ui
};
using var cancel = new CancellationTokenSource();
// A value of 0.6 cancels the token 0.6 s after this point; when the value is omitted, the token is
// never cancelled.
if (request.CancelAfterSeconds is double seconds)
{
    cancel.CancelAfter(TimeSpan.FromSeconds(seconds));
}

Console.WriteLine($"== {request.DiagnosticType} diagnostic for {request.Consumer}");
List<DiagnosticsDatatypeItem<NetworkDiagnosticResult>>? results = null;
try
{
    results = await plugin.RunDiagnosticAsync<DiagnosticsDatatypeItem<NetworkDiagnosticResult>>(
        request.ItemIds ?? itemIds, arguments, new ConsoleProgress(), cancel.Token);
}
catch (OperationCanceledException)
{
    // A run cancelled before its last device ends this way; the host treats it as cancelled.
}
foreach (var invocation in ui.Invocations)
{
    Console.WriteLine($"UI engine asked: {invocation.IdmName} on {invocation.ItemId} with {string.Join("; ", invocation.Parameters.Select(p => $"{p.Name}={p.Value}"))}");
}
// Null here only when the awaited run threw OperationCanceledException; a run that returns sets
// the list even when tests in it were skipped.
if (results is null)
{
    Console.WriteLine("== Cancelled: the run was cancelled before its last device, so it gave no results");
    return 0;
}
Console.WriteLine("== Results");
foreach (var result in results)
{
    Console.WriteLine($"{result.ItemId}: {(result.Result.OverallResult.Result ? "PASS" : "FAIL")} ({result.Result.OverallResult.ResultString})");
}
return 0;

internal class HostAgent : IAgent
{
}

internal class ConsoleProgress : IProgress<ProgressUpdate>
{
    public void Report(ProgressUpdate u) =>
        Console.WriteLine($"  [{u.TestName} | {u.TestKey}] device={u.DeviceId} progress={u.Progress} overall={u.OverallProgress} " +
                          $"result={u.Result}/{u.ResultKey} error='{u.ErrorCodeDescription}' completed={u.IsDiagnosticCompleted}");
}

internal record UiAnswers(string Status, List<string>? Results, List<string>? ErrorCodes);

internal record Request(NetworkDiagnosticType DiagnosticType, DiagConsumerEnum Consumer, List<string>? ItemIds,
                        List<SubTestInfo>? SubTests, UiAnswers? Ui, double? CancelAfterSeconds);
