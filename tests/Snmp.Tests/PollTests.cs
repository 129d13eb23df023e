using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using Snmp;
using SnmpSharpNet;
using AlveNix.Cag.Common.NetworkMonitoring;
using Xunit;

/// <summary>Debian's snmpd with stubs/snmpd.conf on 127.0.0.1:161, stopped by its pid.</summary>
public sealed class Snmpd : IDisposable
{
    readonly string dir = Directory.CreateTempSubdirectory("snmpd").FullName;

    public Snmpd()
    {
        string root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "stubs/snmpd.conf"))) root = Path.GetDirectoryName(root);
        var start = new ProcessStartInfo("snmpd") { RedirectStandardOutput = true };
        foreach (string a in new[] { "-f", "-Lo", "-C", "-c", Path.Combine(root, "stubs/snmpd.conf"), "-p", dir + "/pid", "--persistentDir=" + dir, "-M", "/nonexistent", "-m", "" })
            start.ArgumentList.Add(a);
        Process.Start(start).BeginOutputReadLine();
        for (int i = 0; i < 200 && !File.Exists(dir + "/pid"); i++) Thread.Sleep(50);
        Thread.Sleep(300);
    }

    public void Dispose() => Process.GetProcessById(int.Parse(File.ReadAllText(dir + "/pid").Trim())).Kill();
}

public class PollTests : IClassFixture<Snmpd>
{
    sealed class Every : Api.ApiCallFilter { public bool apply(FSharpOption<Api.MonitorData> data) => true; }

    const string Location = "1.3.6.1.2.1.1.6.0";

    static string Device(string name, int version, string extra, string oid, string rule, string ip = "127.0.0.1") =>
        $"{{ 'Name': '{name}', 'IPAddress': '{ip}', 'SnmpVersion': {version}, 'IsEnabled': true, {extra}, 'Monitors': [ {{ 'OID': '{oid}', 'Rule': '{rule}', 'IsEnabled': true }} ] }}";

    static readonly string[] Devices = {
        Device("v1", 1, "'Community': 'public'", Location, "contains Room"),
        Device("v2c", 2, "'Community': 'public'", Location, "== \"server room\""),
        Device("noauth", 3, "'V3User': 'noauthuser', 'V3Context': ''", Location, "startswith server"),
        Device("md5des", 3, "'V3User': 'md5desuser', 'V3Password': 'md5password', 'V3EncryptionKey': 'despassword', 'Authentication': 'MD5', 'Encryption': 'DES'", Location, "endswith room"),
        Device("shaaes", 3, "'V3User': 'shaaesuser', 'V3Password': 'shapassword', 'V3EncryptionKey': 'aespassword', 'Authentication': 'SHA', 'Encryption': 'AES128'", Location, "!= Server Room"),
        Device("sha256", 3, "'V3User': 'sha256user', 'V3Password': 'sha256password', 'Authentication': 'SHA256'", Location, "contains Room"),
    };

    static FSharpList<Api.ValidatedRequest> Validated(params string[] devices) =>
        ListModule.Map(Api.Validate(new Every()), Api.AssignID.Invoke(Api.Deserialize.Invoke($"[ {{ 'Name': 'lab', 'Devices': [ {string.Join(",", devices)} ] }} ]")));

    static T Run<T>(FSharpAsync<T> a) => FSharpAsync.RunSynchronously(a, null, null);

    static string Name(Api.ValidatedRequest r) => r.GetRequestIndentity().DeviceName;

    [Fact]
    public void DiscoverGivesEachGoodV3RequestItsEngine()
    {
        var validated = Validated(Devices.Concat(new[] { Device("bad", 3, "'V3User': 'noauthuser'", "", "> 0") }).ToArray());
        using var udp = new UdpClient(0);
        var discovered = Run(Api.DiscoverV3(udp, validated)).ToDictionary(Name);
        foreach (string name in new[] { "noauth", "md5des", "shaaes", "sha256" })
        {
            var engine = timing(discovered[name]);
            Assert.True(engine.EngineId.ToArray().Length >= 5 && engine.EngineBoots > 0 && engine.EngineTime >= 0 && engine.MaxMessageSize > 0);
        }
        Assert.Equal(timing(discovered["noauth"]).EngineId.ToArray(), timing(discovered["sha256"]).EngineId.ToArray());
        foreach (Api.ValidatedRequest r in validated.Where(r => Name(r) == "v1" || Name(r) == "v2c" || Name(r) == "bad"))
            Assert.Same(r, discovered[Name(r)]);
        Assert.Null(((Api.Request.V3Request)Api.UnwrapRequest(discovered["bad"])).Item.Timing);
    }

    static Api.V3AgentEngineData timing(Api.ValidatedRequest r) => ((Api.Request.V3Request)Api.UnwrapRequest(r)).Item.Timing.Value;

    [Fact]
    public void PollPairsEachRequestWithTheAgentsReplyOrNone()
    {
        var validated = Validated(Devices.Concat(new[] {
            Device("wrongpassword", 3, "'V3User': 'md5desuser', 'V3Password': 'notthepassword', 'V3EncryptionKey': 'despassword', 'Authentication': 'MD5', 'Encryption': 'DES'", Location, "> 0"),
            Device("noagent", 2, "'Community': 'public'", Location, "> 0", "127.0.0.2"),
            Device("bad", 2, "'Community': 'public'", "", "> 0") }).ToArray());
        using var udp = new UdpClient(0);
        var discovered = Run(Api.DiscoverV3(udp, validated));
        var clock = Stopwatch.StartNew();
        var results = Run(Api.NetworkResults(udp, discovered)).ToDictionary(p => Name(p.Item1), p => p.Item2);
        Assert.InRange(clock.ElapsedMilliseconds, 0, 5000);
        Assert.Equal(9, results.Count);
        foreach (string name in new[] { "v1", "v2c", "noauth", "md5des", "shaaes", "sha256" })
        {
            Pdu pdu = results[name].Value.Pdu;
            Assert.Equal((PduType.Response, 0, "Server Room"), (pdu.Type, pdu.ErrorStatus, pdu.VbList[0].Value.ToString()));
        }
        Assert.Null(results["wrongpassword"]);
        Assert.Null(results["noagent"]);
        Assert.Null(results["bad"]);
    }

    [Fact]
    public void ReportGivesGroupsDevicesAndMonitorsWithValuesAndRuleResults()
    {
        var validated = Validated(Devices.Concat(new[] {
            Device("services", 2, "'Community': 'public', 'DeviceUID': 'uid-7', 'Severity': 4", "1.3.6.1.2.1.1.7.0", "> 70"),
            Device("uptime", 2, "'Community': 'public'", "1.3.6.1.2.1.1.3.0", "< 1"),
            Device("octets", 2, "'Community': 'public'", "1.3.6.1.2.1.31.1.1.1.6.1", ">= 0"),
            Device("missing", 2, "'Community': 'public'", "1.3.6.1.2.1.1.99.0", "> 0"),
            Device("norule", 1, "'Community': 'public'", Location, "about right"),
            Device("bad", 1, "'Community': 'public'", "", "> 0") }).ToArray());
        using var udp = new UdpClient(0);
        var groups = Api.CreateGroups(Run(Api.NetworkResults(udp, Run(Api.DiscoverV3(udp, validated)))));
        SnmpGroupStruct group = Assert.Single(groups);
        Assert.Equal("lab", group.Name);
        var devices = group.Devices.ToDictionary(d => d.Name);
        Assert.Equal(12, devices.Count);
        var monitors = devices.ToDictionary(d => d.Key, d => Assert.Single(d.Value.Monitors));
        foreach (string name in new[] { "v1", "v2c", "noauth", "md5des", "sha256", "services" })
            Assert.True(monitors[name].IsOK && monitors[name].Error == null, name);
        Assert.Equal(("Server Room", false), (monitors["shaaes"].Value, monitors["shaaes"].IsOK));
        Assert.Equal(("72", "uid-7", 4, "public"), (monitors["services"].Value, devices["services"].DeviceUID, devices["services"].Severity, devices["services"].Community));
        Assert.False(monitors["uptime"].IsOK);
        Assert.True(monitors["octets"].IsOK);
        Assert.Contains("NoSuchObject", monitors["missing"].Error);
        Assert.Equal(("Server Room", false), (monitors["norule"].Value, monitors["norule"].IsOK));
        Assert.NotNull(monitors["norule"].Error);
        Assert.Equal(("", null, null), (monitors["bad"].OID, monitors["bad"].Value, monitors["bad"].Error));
        SnmpDeviceStruct md5 = devices["md5des"];
        Assert.Equal(("md5desuser", "md5password", "despassword", SnmpAuth.MD5, SnmpEnc.DES, 3), (md5.V3User, md5.V3Password, md5.V3EncryptionKey, md5.Authentication, md5.Encryption, md5.SnmpVersion));
        Assert.Equal(("noauthuser", ""), (devices["noauth"].V3User, devices["noauth"].V3Context));
    }
}
