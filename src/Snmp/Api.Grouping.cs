using System;
using System.Collections.Generic;
using System.Diagnostics;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Collections;

namespace Snmp
{
  public static partial class Api
  {
    /// <summary>
    /// Key selector for the inner grouping. It reads only DeviceIndex from the identity of the first tuple
    /// item, so results whose packet or evaluation is None are grouped like any others.
    /// </summary>
    [Serializable]
    internal sealed class RequestDeviceIndexProjector : FSharpFunc<Tuple<ValidatedRequest, FSharpOption<SnmpSharpNet.SnmpPacket>, FSharpOption<Evaluation.EvaluationResult>>, int> {
      [DebuggerNonUserCode]
      internal RequestDeviceIndexProjector() { }
      public override int
        Invoke(Tuple<Snmp.Api.ValidatedRequest, FSharpOption<SnmpSharpNet.SnmpPacket>, FSharpOption<Evaluation.EvaluationResult>> s)
        => s.Item1.GetRequestIndentity().DeviceIndex;
    }

    /// <summary>
    /// Takes one already-keyed group (key, items) and splits its items by DeviceIndex, keeping the outer key
    /// unchanged. The result is (key, sequence of (DeviceIndex, items)).
    /// </summary>
    [Serializable]
    internal sealed class GroupByRequestKey : FSharpFunc<Tuple<int, IEnumerable<Tuple<Snmp.Api.ValidatedRequest, FSharpOption<SnmpSharpNet.SnmpPacket>, FSharpOption<Evaluation.EvaluationResult>>>>, Tuple<int, IEnumerable<Tuple<int, IEnumerable<Tuple<Snmp.Api.ValidatedRequest, FSharpOption<SnmpSharpNet.SnmpPacket>, FSharpOption<Evaluation.EvaluationResult>>>>>>> {
      [DebuggerNonUserCode]
      internal GroupByRequestKey() { }
      public override Tuple<int, IEnumerable<Tuple<int, IEnumerable<Tuple<Snmp.Api.ValidatedRequest, FSharpOption<SnmpSharpNet.SnmpPacket>, FSharpOption<Evaluation.EvaluationResult>>>>>>
        Invoke(Tuple<int, IEnumerable<Tuple<Snmp.Api.ValidatedRequest, FSharpOption<SnmpSharpNet.SnmpPacket>, FSharpOption<Evaluation.EvaluationResult>>>> k)
      => new Tuple<int, IEnumerable<Tuple<int, IEnumerable<Tuple<Snmp.Api.ValidatedRequest, FSharpOption<SnmpSharpNet.SnmpPacket>, FSharpOption<Evaluation.EvaluationResult>>>>>>(k.Item1, SeqModule.GroupBy<Tuple<Snmp.Api.ValidatedRequest, FSharpOption<SnmpSharpNet.SnmpPacket>, FSharpOption<Evaluation.EvaluationResult>>, int>(new RequestDeviceIndexProjector(), k.Item2));
    }

    /// <summary>
    /// Same input shape as RequestDeviceIndexProjector, but selects GroupIndex, the other part of the identity.
    /// </summary>
    [Serializable]
    internal sealed class RequestGroupIndexProjector : FSharpFunc<Tuple<ValidatedRequest, FSharpOption<SnmpSharpNet.SnmpPacket>, FSharpOption<Evaluation.EvaluationResult>>, int> {
      [DebuggerNonUserCode]
      internal RequestGroupIndexProjector() { }
      public override int
        Invoke(Tuple<Snmp.Api.ValidatedRequest, FSharpOption<SnmpSharpNet.SnmpPacket>, FSharpOption<Evaluation.EvaluationResult>> k) {
        return k.Item1.GetRequestIndentity().GroupIndex;
      }
    }
  }
}

namespace Utilities
{
  internal static class RequestHandlers
  {
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    internal static readonly FSharpFunc<string, FSharpList<Snmp.Api.Request>> ParseRequests;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    internal static readonly FSharpFunc<Snmp.Api.ValidatedRequest, FSharpOption<Snmp.Api.MonitorData>> MonitorExtractor;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    internal static readonly FSharpFunc<FSharpList<Snmp.Api.Request>, FSharpList<Snmp.Api.Request>> RequestMapper;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    internal static int HandledCount;
    /// <summary>
    /// Runs once, before any field is first used.
    /// </summary>
    static RequestHandlers()
    {
      ParseRequests = new Snmp.Api.RequestParser();
      MonitorExtractor = new Snmp.Api.MonitorDataExtractor();
      RequestMapper = new Snmp.Api.RequestListTransformer(new Snmp.Api.RequestTransformer());
    }
  }
}
