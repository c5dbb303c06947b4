using System.Text.Json.Nodes;
using Stubs;
using Torritix.Client.Framework.Interfaces;
using Torritix.GalveVex.DiagnosticResults;
using Torritix.GalveVex.Plugins;
using UIEngine;
using UIEngine.Models;

// The stand-ins serve one machine file per process, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NetworkDiagnostic.Tests;

/// <summary>Joins the plug-in as the example host does, on the shipped machine file or a changed copy.</summary>
internal static class TestHost
{
    public const string Wired = @"NetworkAdapter_PCI\VEN_8086&DEV_15BC&SUBSYS_08B21028&REV_10\3&11583659&0&FE";
    public const string Wifi = @"NetworkAdapter_PCI\VEN_8086&DEV_A0F0&SUBSYS_00748086&REV_20\3&11583659&0&A3";
    public const string Wwan = @"NetworkAdapter_PCI\VEN_17CB&DEV_0306&SUBSYS_4D7517AA&REV_00\4&2F2B1D1&0&00E8";

    private class Agent : IAgent
    {
    }

    public class Progress : IProgress<ProgressUpdate>
    {
        public List<ProgressUpdate> Updates { get; } = [];
        public void Report(ProgressUpdate value)
        {
            lock (Updates)
            {
                Updates.Add(value);
            }
        }
    }

    public static JsonArray Adapters(JsonNode machine) => machine["Wmi"]!["root\\StandardCimv2"]!["MSFT_NetAdapter"]!.AsArray();

    public static JsonArray NativeTests(JsonNode machine, string networkInterface) => machine["NativeTests"]![networkInterface]!.AsArray();

    /// <summary>Writes the shipped machine file, changed as asked, to a file of its own.</summary>
    public static string MachineFile(Action<JsonNode>? change = null)
    {
        JsonNode machine = JsonNode.Parse(File.ReadAllText(Path.Combine("example", "machine.json")))!;
        change?.Invoke(machine);
        string path = Path.Combine(Path.GetTempPath(), $"machine-{Guid.NewGuid():N}.json");
        File.WriteAllText(path, machine.ToJsonString());
        return path;
    }

    /// <summary>Points the stand-ins at the shipped machine file, changed as asked, and creates the plug-in.</summary>
    public static Torritix.GalveVex.Plugins.NetworkDiagnostic Start(Action<JsonNode>? change = null)
    {
        Machine.Load(MachineFile(change));
        return new Torritix.GalveVex.Plugins.NetworkDiagnostic(new Agent());
    }

    public static SubTestInfo SubTest(string key, params (string Name, string Value)[] parameters) =>
        new() { Key = key, Parameters = parameters.Select(p => new SubTestParam { Name = p.Name, Value = p.Value }).ToList() };

    /// <summary>Runs the diagnostic method as the host does, after asking for the item ids.</summary>
    public static async Task<(List<DiagnosticsDatatypeItem<NetworkDiagnosticResult>> Results, List<ProgressUpdate> Updates)> Run(
        Torritix.GalveVex.Plugins.NetworkDiagnostic plugin, NetworkDiagnosticType type, List<string>? itemIds = null,
        DiagConsumerEnum consumer = DiagConsumerEnum.GalveVexWinUI, List<SubTestInfo>? subTests = null,
        uiEngineServerInterfaces? ui = null, CancellationToken token = default)
    {
        List<string> listed = plugin.GetItemIds(Torritix.GalveVex.Metadata.NetworkDiagnosticInfo.Guid);
        var arguments = new NetworkDiagnosticArguments { DiagnosticType = type, DiagConsumer = consumer, SubTests = subTests, UiEngineInterfaceProxy = ui };
        var progress = new Progress();
        var results = await plugin.RunDiagnosticAsync<DiagnosticsDatatypeItem<NetworkDiagnosticResult>>(itemIds ?? listed, arguments, progress, token);
        return (results, progress.Updates);
    }
}
