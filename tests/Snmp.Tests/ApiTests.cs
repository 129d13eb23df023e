/*
 * Checks the Api request pipeline over one fixed configuration. Deserialize and AssignID turn
 * every monitor into one numbered request that carries its SNMP version. Validate runs address,
 * OID and security checks before it consults a caller-supplied filter. The marryUp and
 * filterSendMap helpers pair requests with replies and prune a send map. Each test rebuilds its
 * requests from the Config text, so the tests share only constants.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;
using Snmp;
using AlveNix.Cag.Common.NetworkMonitoring;
using Xunit;

public class ApiTests
{
    /// <summary>
    /// Records each OID it is asked about, in call order, and accepts every monitor except r2's.
    /// Asked therefore shows which requests reached the filter at all.
    /// </summary>
    internal sealed class Filter : Api.ApiCallFilter
    {
        public readonly List<string> Asked = new List<string>();
        public bool apply(FSharpOption<Api.MonitorData> data) { Asked.Add(data.Value.Oid); return data.Value.Oid != "1.3.6.1.2.1.1.5.0"; }
    }

    /// <summary>
    /// Holds seven monitors on six devices in two groups, and r1 has two monitors, the second one
    /// disabled. The four edge devices each test one v3 security shape: full privacy;
    /// authentication only, with a host name as address; user only, with an empty OID; and an
    /// encryption key with no user.
    /// </summary>
    const string Config = @"[
      { 'Name': 'core', 'Devices': [
        { 'Name': 'r1', 'IPAddress': '127.0.0.1', 'SnmpVersion': 1, 'IsEnabled': true, 'DeviceUID': 'd1', 'SendsEmail': true, 'Severity': 2, 'Community': 'public',
          'Monitors': [ { 'OID': '1.3.6.1.2.1.1.6.0', 'Rule': 'contains Room', 'IsEnabled': true }, { 'OID': '1.3.6.1.2.1.1.7.0', 'Rule': '> 5', 'IsEnabled': false } ] },
        { 'Name': 'r2', 'IPAddress': '127.0.0.1', 'SnmpVersion': 2, 'Community': 'public', 'Monitors': [ { 'OID': '1.3.6.1.2.1.1.5.0', 'Rule': '== x', 'IsEnabled': true } ] } ] },
      { 'Name': 'edge', 'Devices': [
        { 'Name': 'priv', 'IPAddress': '127.0.0.1', 'SnmpVersion': 3, 'V3User': 'u', 'V3Password': 'password1', 'V3EncryptionKey': 'key12345', 'Authentication': 'SHA', 'Encryption': 'AES128', 'V3Context': 'ctx',
          'Monitors': [ { 'OID': '1.3.6.1.2.1.1.6.0', 'Rule': '== a', 'IsEnabled': true } ] },
        { 'Name': 'auth', 'IPAddress': 'router.example', 'SnmpVersion': 3, 'V3User': 'u', 'V3Password': 'password1', 'Authentication': 'MD5', 'Monitors': [ { 'OID': '1.3.6.1.2.1.1.6.0', 'Rule': '== a', 'IsEnabled': true } ] },
        { 'Name': 'user', 'IPAddress': '127.0.0.1', 'SnmpVersion': 3, 'V3User': 'u', 'Monitors': [ { 'OID': '', 'Rule': '== a', 'IsEnabled': true } ] },
        { 'Name': 'key', 'IPAddress': '127.0.0.1', 'SnmpVersion': 3, 'V3EncryptionKey': 'key12345', 'Monitors': [ { 'OID': '1.3.6.1.2.1.1.6.0', 'Rule': '== a', 'IsEnabled': true } ] } ] } ]";

    /// <summary>
    /// Requests come out in config order: by group, then device, then monitor.
    /// </summary>
    static List<Api.Request> Requests() => Api.AssignID.Invoke(Api.Deserialize.Invoke(Config)).ToList();

    [Fact]
    public void ReadsTheConfigurationIntoOneRequestAMonitor()
    {
        var r = Requests();
        // IDs run across the whole list, but DeviceIndex restarts in each group: r2 is 1 in core
        // and priv is 0 in edge. Both r1 monitors share device 0.
        Assert.Equal(Enumerable.Range(0, 7), r.Select(x => Api.GetRequestIdentity(x).id));
        Assert.Equal(new[] { 0, 0, 0, 1, 1, 1, 1 }, r.Select(x => Api.GetRequestIdentity(x).GroupIndex));
        Assert.Equal(new[] { 0, 0, 1, 0, 1, 2, 3 }, r.Select(x => Api.GetRequestIdentity(x).DeviceIndex));
        // Tag follows the union case order seen here: V1 is 0, V2 is 1 and V3 is 2, from
        // SnmpVersion 1, 2 and 3.
        Assert.Equal(new[] { 0, 0, 1, 2, 2, 2, 2 }, r.Select(x => x.Tag));
        Assert.Equal(new[] { false, false, false, true, true, true, true }, r.Select(Api.IsV3Request));
        // r[1] is r1's second, disabled monitor. It still carries every device field, and
        // MonitorUID stays null because the config gives none.
        var v1 = ((Api.Request.V1Request)r[1]).Item;
        Assert.Equal(("core", "r1", true, "127.0.0.1", 1, "d1", true, 2), (v1.ID.GroupName, v1.ID.DeviceName, v1.ID.IsEnabled, v1.ID.Target, v1.ID.SnmpVersion, v1.ID.DeviceUID.Value, v1.ID.SendsEmail, v1.ID.Severity));
        Assert.Null(v1.ID.MonitorUID);
        Assert.Equal(("1.3.6.1.2.1.1.7.0", "> 5", false, "public"), (v1.Data.Value.Oid, v1.Data.Value.Rule.Expression, v1.Data.Value.Rule.IsEnabled, v1.Community.Value));
        Assert.Equal("public", ((Api.Request.V2Request)r[2]).Item.Community.Value);
        var priv = ((Api.Request.V3Request)r[3]).Item;
        Assert.Equal("ctx", priv.context.Value);
        Assert.Null(priv.Timing);
        var p = (Api.V3SecurityData.Privacy)priv.SecurityData;
        Assert.Equal(("u", "password1", SnmpAuth.SHA, "key12345", SnmpEnc.AES128), (p.Item1.Item, p.Item2.Item, p.Item3, p.Item4.Item, p.Item5));
        // The security shape depends on which v3 fields are present. priv, with user, password and
        // key, is tag 2 (Privacy); auth, with user and password, is 1; user alone is 0; a key
        // without a user falls to 3 (Unknown).
        Assert.Equal(new[] { 2, 1, 0, 3 }, r.Skip(3).Select(x => ((Api.Request.V3Request)x).Item.SecurityData.Tag));
        var unknown = (Api.V3SecurityData.Unknown)((Api.Request.V3Request)r[6]).Item.SecurityData;
        Assert.Equal((null, null, "key12345"), (unknown.Item1, unknown.Item2, unknown.Item3.Value.Item));
    }

    [Fact]
    public void ValidatesAddressOidSecurityAndTheCallersFilterInTurn()
    {
        var filter = new Filter();
        var v = Requests().Select(Api.Validate(filter).Invoke).ToList();
        // r1 twice: good; r2: turned down by the filter; priv: good; auth: host name; user: empty OID; key: Unknown security.
        Assert.Equal(new[] { true, true, false, true, false, false, false }, v.Select(Api.IsValid));
        // The filter sees only requests that passed the earlier checks: r1's two monitors, r2 and
        // priv. auth, user and key are turned down before the filter is ever called.
        Assert.Equal(new[] { "1.3.6.1.2.1.1.6.0", "1.3.6.1.2.1.1.7.0", "1.3.6.1.2.1.1.5.0", "1.3.6.1.2.1.1.6.0" }, filter.Asked);
        // Validation keeps each request's identity and list position, whether the request passed
        // or not.
        Assert.Equal(new[] { 0, 1, 2, 3, 4, 5, 6 }, v.Select(x => Api.GetRequestIdentity(Api.UnwrapRequest(x)).id));
        // A rejected request still exposes its monitor data, here the empty OID.
        Assert.Equal("", Api.GetValidatedRequestData.Invoke(v[5]).Value.Oid);
    }

    /// <summary>
    /// Identity key function, used for requests and for replies.
    /// </summary>
    static FSharpFunc<int, int> Id = FSharpFunc<int, int>.FromConverter(x => x);

    [Fact]
    public void MarryUpPairsInReverseOrderWithNoneWhereNothingMatchesAndOneReplyTwice()
    {
        // Requests 1, 2 and 3 key as themselves, while the reply key maps 3 to 1, so both replies
        // key as 1. Request 1 takes reply 3, the first match in reply order, and requests 2 and 3
        // find none. Pairs are prepended onto the empty accumulator, so they come out reversed.
        var pairs = Api.marryUp(ListModule.OfSeq(new[] { 1, 2, 3 }), Id, new[] { 3, 1 }, FSharpFunc<int, int>.FromConverter(x => x == 3 ? 1 : x), FSharpList<Tuple<int, FSharpOption<int>>>.Empty).ToList();
        Assert.Equal(new[] { 3, 2, 1 }, pairs.Select(p => p.Item1));
        Assert.Null(pairs[0].Item2);
        Assert.Null(pairs[1].Item2);
        Assert.Equal(3, pairs[2].Item2.Value);
        // A reply is not used up by a match: both requests keyed 7 pair with the single reply.
        var twice = Api.marryUp(ListModule.OfSeq(new[] { 7, 7 }), Id, new[] { 7 }, Id, FSharpList<Tuple<int, FSharpOption<int>>>.Empty);
        Assert.All(twice, p => Assert.Equal(7, p.Item2.Value));
    }

    [Fact]
    public void FilterSendMapKeepsTheKeysOfTheSomeEntries()
    {
        var m = MapModule.OfSeq(new[] { Tuple.Create(1, "a"), Tuple.Create(2, "b"), Tuple.Create(3, "c") });
        var l = ListModule.OfSeq(new[] { FSharpOption<Tuple<int, bool>>.Some(Tuple.Create(3, true)), null, FSharpOption<Tuple<int, bool>>.Some(Tuple.Create(9, true)) });
        // Only Some entries whose key is in the map survive. Key 3 stays, the None is skipped and
        // 9 is dropped because the map lacks it. Map keys 1 and 2, which the list never names, are
        // dropped too.
        Assert.Equal(new[] { 3 }, Api.filterSendMap(m, l).Keys);
        // An empty list yields an empty map.
        Assert.Empty(Api.filterSendMap(m, FSharpList<FSharpOption<Tuple<int, bool>>>.Empty));
    }
}
