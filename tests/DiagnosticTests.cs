/*
 * Exercises the plug-in's diagnostic runs end to end: LAN, WLAN and WWAN runs, subtest filters,
 * interactive UI engine answers, cancellation, tests that throw, and unknown item ids. Each test
 * builds a plug-in through TestHost with an edit to the machine JSON, runs it, and checks the
 * returned verdicts and the recorded progress updates. Instant is the usual edit: it sets every
 * native test's Seconds to 0 so runs finish without waiting. The cancellation tests instead
 * lengthen one test so that the timeout falls inside it.
 */
using System.Reflection;
using System.Text.Json.Nodes;
using Stubs;
using Torritix.GalveVex.DiagnosticResults;
using UIEngine;
using static NetworkDiagnostic.Tests.TestHost;

namespace NetworkDiagnostic.Tests;

public class DiagnosticTests
{
    private const string ScanTest = "idiag.network.wlan.ssidscantest";
    private const string SignalTest = "idiag.network.wwan.signalstrengthtest";

    private static void Instant(JsonNode machine)
    {
        foreach (var networkInterface in new[] { "NIC", "WLAN", "WWAN" })
        {
            foreach (var test in NativeTests(machine, networkInterface))
            {
                test!["Seconds"] = 0;
            }
        }
    }

    [Fact]
    public async Task Lan_RunsEachTestAndSharesTheBarAmongDevices()
    {
        var (results, updates) = await Run(Start(Instant), NetworkDiagnosticType.LAN);

        var result = Assert.Single(results);
        Assert.Equal(Wired, result.ItemId);
        Assert.True(result.Result.OverallResult.Result);
        Assert.Equal("Passed", result.Result.OverallResult.ResultString);
        var wired = updates.Where(u => u.DeviceId == Wired).ToList();
        // Each of the wired adapter's three tests reports a start at 0 and an end at 100, giving
        // six updates in that order.
        Assert.Equal([0, 100, 0, 100, 0, 100], wired.Select(u => u.Progress));
        // Three devices share the bar, about 33 each, so each of the wired adapter's three tests
        // adds 11: 11, 22, then 33.
        Assert.Equal([11, 22, 33], wired.Where(u => u.Progress == 100).Select(u => u.OverallProgress));
        var wifi = updates.Single(u => u.DeviceId == Wifi);
        // The Wi-Fi adapter runs no LAN test; it sends one NotApplicable update at the end of its
        // share, two thirds of the bar.
        Assert.Equal((ResultType.NotApplicable, 66), (wifi.Result, wifi.OverallProgress));
        Assert.Equal((Wwan, 100, true), (updates[^1].DeviceId, updates[^1].OverallProgress, updates[^1].IsDiagnosticCompleted));
    }

    [Fact]
    public async Task Lan_RunsOnlyRequestedSubtestsAndFailsOnAKeyTheAdapterLacks()
    {
        var plugin = Start(Instant);
        var (results, updates) = await Run(plugin, NetworkDiagnosticType.LAN, [Wired],
            subTests: [SubTest("idiag.network.lan.linktest"), SubTest("idiag.network.lan.cabletest")]);

        // A requested subtest key the adapter does not offer is answered NotApplicable without
        // running, and it fails the whole device.
        Assert.Equal(["idiag.network.lan.linktest"], updates.Where(u => u.DeviceId == Wired).Select(u => u.TestKey).Distinct());
        Assert.Equal("NotApplicable", updates.Single(u => u.TestKey == "idiag.network.lan.cabletest").ResultKey);
        Assert.False(results.Single().Result.OverallResult.Result);
        Assert.Equal("Failed", results.Single().Result.OverallResult.ResultString);

        // A later run that requests no subtests runs every test, not the last run's filter.
        (results, updates) = await Run(plugin, NetworkDiagnosticType.LAN, [Wired]);
        Assert.Equal(3, updates.Count(u => u.Progress == 100 && u.Result == ResultType.Pass));
        Assert.Equal("Passed", results.Single().Result.OverallResult.ResultString);
    }

    [Fact]
    public async Task Wlan_PassedInteractiveTestRunsTheOthersThenDeletesTheProfileAndReconnects()
    {
        // The scripted UI engine answers Passed, with a result naming SSID Lab on 5GHz.
        var ui = new uiEngineServerInterfaces("Passed", ["SSIDName:Lab;Band:5GHz"], []);
        // The password is sent as Base64, and the UI engine is expected to receive it decoded, as
        // the Password=lab-password parameter checked below shows.
        string password = Convert.ToBase64String("lab-password"u8.ToArray());

        var (results, updates) = await Run(Start(Instant), NetworkDiagnosticType.WLAN, [Wifi], ui: ui, subTests:
            [SubTest(ScanTest, ("SSID Name", "Lab"), ("Password", password)), SubTest("idiag.network.wlan.connectiontest"), SubTest("idiag.network.wlan.radiotest")]);

        var invocation = Assert.Single(ui.Invocations);
        Assert.Equal("NetworkIDM", invocation.IdmName);
        Assert.Equal(["SSID Name=Lab", "Password=lab-password"], invocation.Parameters.Select(p => $"{p.Name}={p.Value}"));
        Assert.Equal(3, updates.Count(u => u.Progress == 100 && u.Result == ResultType.Pass));
        Assert.True(results.Single().Result.OverallResult.Result);
        // Profile cleanup may still be running after the run returns, so the test polls up to 100
        // times at 50 ms each, about 5 s, for at least four netsh commands.
        for (int i = 0; i < 100 && Machine.NetshCommands().Length < 4; i++)
        {
            await Task.Delay(50);
        }
        Assert.Contains("wlan delete profile name=Lab", Machine.NetshCommands());
        Assert.Contains("wlan connect name=HomeNet", Machine.NetshCommands());

        // Tested on the network it is already on, the user's own profile stays.
        (results, _) = await Run(Start(m => { Instant(m); m["Ssid"] = "Lab"; }), NetworkDiagnosticType.WLAN, [Wifi],
            ui: new uiEngineServerInterfaces("Passed", ["SSIDName:Lab"], []), subTests: [SubTest(ScanTest, ("SSID Name", "Lab"))]);
        Assert.True(results.Single().Result.OverallResult.Result);
        // On the network it is already on, netsh is only asked for the current interface; no
        // profile is deleted and no reconnect follows.
        Assert.Equal(["wlan show interfaces"], Machine.NetshCommands());
    }

    [Fact]
    public async Task Wlan_AbortedInteractiveTestEndsTheDeviceAsSkipped()
    {
        var ui = new uiEngineServerInterfaces("Aborted", [], []);

        var (results, updates) = await Run(Start(Instant), NetworkDiagnosticType.WLAN, [Wifi], ui: ui,
            subTests: [SubTest(ScanTest, ("SSID Name", "Lab")), SubTest("idiag.network.wlan.connectiontest")]);

        // An Aborted answer stops the device at the interactive test: the later connection test
        // never reports, and the final update is Skip with completion set.
        Assert.DoesNotContain(updates, u => u.TestKey == "idiag.network.wlan.connectiontest");
        Assert.Equal((ResultType.Skip, true), (updates[^1].Result, updates[^1].IsDiagnosticCompleted));
        Assert.Equal("Skipped", results.Single().Result.OverallResult.ResultString);
    }

    [Fact]
    public async Task Wwan_SignalStrengthThresholdReachesTheWrapperAndFallsBackWhenItDoesNotParse()
    {
        async Task<ResultType> SignalResult(string threshold)
        {
            var (_, updates) = await Run(Start(Instant), NetworkDiagnosticType.WWAN, [Wwan],
                subTests: [SubTest(SignalTest, ("SignalStrengthThreshold", threshold))]);
            return updates.Last(u => u.TestKey == SignalTest && u.Progress == 100).Result;
        }

        // "50" reaches the native wrapper and fails on this machine's signal, while the unparsable
        // "fifty" falls back to a threshold the signal passes.
        Assert.Equal(ResultType.Fail, await SignalResult("50"));
        Assert.Equal(ResultType.Pass, await SignalResult("fifty"));
    }

    [Fact]
    public async Task Wwan_IsLeftOutForTheUiApplication()
    {
        var (results, updates) = await Run(Start(Instant), NetworkDiagnosticType.WWAN, [Wwan], DiagConsumerEnum.UIApplication);

        Assert.Empty(results);
        Assert.Empty(updates);
    }

    [Fact]
    public async Task Cancel_SkipsTheTestsNotYetRunAndStillGivesAVerdict()
    {
        // The NIC's second native test is made to last 60 s, and the token fires at 1.5 s, inside
        // that test.
        var plugin = Start(m => NativeTests(m, "NIC")[1]!["Seconds"] = 60);
        using var cancel = new CancellationTokenSource(TimeSpan.FromSeconds(1.5));

        var (results, updates) = await Run(plugin, NetworkDiagnosticType.LAN, [Wired], token: cancel.Token);

        // The test that finished before the cancel passes, while the interrupted test and the
        // unstarted one both end as Skip.
        Assert.Equal([ResultType.Pass, ResultType.Skip, ResultType.Skip], updates.Where(u => u.Progress == 100).Select(u => u.Result));
        // A cancel inside a device's tests does not throw here; the device still gets a result,
        // Skipped.
        Assert.Equal((false, "Skipped"), (results.Single().Result.OverallResult.Result, results.Single().Result.OverallResult.ResultString));

        // The next run on the same plug-in is not cancelled by the last one.
        Machine.Load(MachineFile(Instant));
        (results, _) = await Run(plugin, NetworkDiagnosticType.LAN, [Wired]);
        Assert.Equal("Passed", results.Single().Result.OverallResult.ResultString);
    }

    [Fact]
    public void TheExampleHost_PrintsACancelledLineWhenTheRunIsCancelledBeforeItsLastDevice()
    {
        string machine = MachineFile(m =>
        {
            // The fifth adapter gets its own device id, operational status and address, so the LAN
            // run has a second device that the 0.6 s cancel lands before.
            var second = Adapters(m)[4]!;
            (second["PnPDeviceID"], second["InterfaceOperationalStatus"], second["PermanentAddress"]) = (@"USB\VID_0BDA&PID_8153\1", 1, "00E04C680001");
        });
        string request = Path.Combine(Path.GetTempPath(), $"request-{Guid.NewGuid():N}.json");
        File.WriteAllText(request, """{ "DiagnosticType": "LAN", "Consumer": "UIApplication", "CancelAfterSeconds": 0.6 }""");
        var output = new StringWriter();
        TextWriter console = Console.Out;
        // Output is captured so the host's printing can be checked, and it is restored in finally
        // even if the entry point throws.
        Console.SetOut(output);
        try
        {
            Assert.Equal(0, Assembly.Load("Example").EntryPoint!.Invoke(null, [new[] { machine, request }]));
        }
        finally
        {
            Console.SetOut(console);
        }

        // A Skip progress line, the cancelled line and no results heading together show that the
        // run threw cancellation before its last device.
        Assert.Contains("result=Skip/Skipped", output.ToString());
        Assert.Contains("== Cancelled:", output.ToString());
        Assert.DoesNotContain("== Results", output.ToString());
    }

    [Fact]
    public async Task ADeviceWhoseTestsThrow_EndsWithAnErrorVerdict()
    {
        var (results, updates) = await Run(Start(m => NativeTests(m, "NIC")[0]!["Throws"] = "adapter not responding"), NetworkDiagnosticType.LAN, [Wired]);

        Assert.Contains("adapter not responding", updates[^1].ErrorCodeDescription);
        Assert.Equal((ResultType.Error, true), (updates[^1].Result, updates[^1].IsDiagnosticCompleted));
        Assert.Equal((false, "Error"), (results.Single().Result.OverallResult.Result, results.Single().Result.OverallResult.ResultString));
    }

    [Fact]
    public async Task ARequestedItemThePluginDoesNotList_IsReportedAndLeftOut()
    {
        // The second id matches no listed adapter: it gets one Device not found update and no
        // result, while the wired adapter still runs.
        var (results, updates) = await Run(Start(Instant), NetworkDiagnosticType.LAN, [Wired, "NetworkAdapter_USB\\VID_0BDA"]);

        Assert.Equal("Device not found", updates.Single(u => u.DeviceId == "NetworkAdapter_USB\\VID_0BDA").ErrorCodeDescription);
        Assert.Equal([Wired], results.Select(r => r.ItemId));
    }
}
