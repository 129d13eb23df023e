// The host's part: reads the monitoring configuration, polls its devices and prints the groups as JSON.
using System;
using System.IO;
using System.Net.Sockets;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using Newtonsoft.Json;
using Snmp;

/// <summary>
/// apply always returns true, None data included, so this filter never rejects a request.
/// </summary>
sealed class EveryMonitor : Api.ApiCallFilter
{
    public bool apply(FSharpOption<Api.MonitorData> data) => true;
}

static class Program
{
    static void Main(string[] args)
    {
        // The path comes from the first argument; without one, the example file is read relative
        // to the working directory.
        string json = File.ReadAllText(args.Length > 0 ? args[0] : "examples/groups.json");
        FSharpList<Api.ValidatedRequest> validated = ListModule.Map(Api.Validate(new EveryMonitor()), Api.AssignID.Invoke(Api.Deserialize.Invoke(json)));
        using UdpClient udp = new UdpClient(0);
        // Discovery and polling share one socket bound to a port the system picks, which is
        // disposed when Main ends.
        FSharpList<Api.ValidatedRequest> discovered = FSharpAsync.RunSynchronously(Api.DiscoverV3(udp, validated), null, null);
        var results = FSharpAsync.RunSynchronously(Api.NetworkResults(udp, discovered), null, null);
        // Prints the rebuilt groups as indented JSON.
        Console.WriteLine(JsonConvert.SerializeObject(Api.CreateGroups(results), Formatting.Indented));
    }
}
