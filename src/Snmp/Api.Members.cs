/*
 * Holds the steps of the polling pipeline, mostly as function objects over F# lists, options and
 * asyncs. RequestParser turns the JSON groups into one request per monitor, RequestTransformer
 * with RequestListTransformer numbers them, and chained check objects mark each request Good or
 * Bad. Polling shares one UdpClient: RequestSender maps each id to a send that can be rerun,
 * SendLoopBody receives datagrams and posts them to a collector mailbox, and CollectLoopBody
 * resends the still pending ids each round, then takes and decodes what arrived until every id is
 * answered or about three seconds pass. CreateGroups then evaluates each rule on its reply and
 * rebuilds the groups, and createV3MonitorStruct writes the V3 settings back into the device.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Control;
using Newtonsoft.Json;
using SnmpSharpNet;
using AlveNix.Cag.Common.NetworkMonitoring;

namespace Snmp
{
  public static partial class Api
  {
    /// <summary>
    /// Extension form for validated requests: unwraps through UnwrapRequest and reads the IdInfo of
    /// the request it yields.
    /// </summary>
    public static IdInfo GetRequestIndentity(this ValidatedRequest r) => GetRequestIdentity(UnwrapRequest(r));

    /// <summary>
    /// The MonitorData of a request known to hold one.
    /// </summary>
    public static MonitorData GetGoodRequestData(Request r) => GetRequestData(r).Value;

    /// <summary>
    /// Builds an SNMPv1 packet and copies the community only when the request has one; with None
    /// the packet keeps the community it was constructed with. No OID or PDU content is set here.
    /// </summary>
    public static SnmpV1Packet createV1Packet(V1RequestData v1RequestData){
      SnmpV1Packet packet = new SnmpV1Packet();
      if (v1RequestData.Community != null) packet.Community.Set(v1RequestData.Community.Value);
      return packet;
    }

    /// <summary>
    /// Same as createV1Packet, for an SNMPv2 packet.
    /// </summary>
    public static SnmpV2Packet createV2Packet(V2RequestData v2RequestData){
      SnmpV2Packet packet = new SnmpV2Packet();
      if (v2RequestData.Community != null) packet.Community.Set(v2RequestData.Community.Value);
      return packet;
    }

    /// <summary>
    /// True only when the validated request carries MonitorData and its rule is enabled; a request
    /// with no data counts as disabled.
    /// </summary>
    public static bool ruleEnabled<a>(ValidatedRequest request, a _arg1){
      FSharpOption<MonitorData> data = GetValidatedRequestData.Invoke(request);
      return data != null && data.Value.Rule.IsEnabled;
    }

    /// <summary>
    /// Evaluates the request's rule on the first varbind of the reply.
    /// </summary>
    internal static Tuple<ValidatedRequest, FSharpOption<SnmpPacket>, FSharpOption<Evaluation.EvaluationResult>> evaluateRule(Tuple<ValidatedRequest, FSharpOption<SnmpPacket>> pair, Request request, SnmpPacket packet, Unit unitVar){
      Rule rule = GetGoodRequestData(request).Rule;
      // The result pairs the operator with the value the reply is compared against; None means the
      // expression could not be parsed.
      FSharpOption<Tuple<Op, SnmpValue>> parsed = Evaluation.parse(rule.Expression);
      Evaluation.EvaluationResult result;
      // The checks run in this order, so an unparsable rule is reported even when the reply also
      // carries an error status, and a PDU that is not a Response is reported before an empty
      // varbind list is.
      if (parsed == null)
        result = Evaluation.EvaluationResult.NewEvaluatedError(rule, "Cannot parse rule: " + rule.Expression);
      else if (packet.Pdu.ErrorStatus != 0)
        result = Evaluation.EvaluationResult.NewEvaluatedError(rule, "Error status " + packet.Pdu.ErrorStatus);
      else if (packet.Pdu.Type != PduType.Response)
        result = Evaluation.EvaluationResult.NewEvaluatedError(rule, "Reply is a " + packet.Pdu.Type);
      else if (packet.Pdu.VbList.Count == 0)
        result = Evaluation.EvaluationResult.NewEvaluatedError(rule, "Reply holds no value");
      else {
        Op op = parsed.Value.Item1;
        SnmpValue baseValue = parsed.Value.Item2;
        // Only the first varbind is judged; any further varbinds in the reply are ignored.
        AsnType value = packet.Pdu.VbList[0].Value;
        // The comparison depends on the ASN type: Integer32 is widened to a float and compared
        // with Matches, unsigned 32- and 64-bit values go to testUInt and testULong, and
        // OctetString is compared as its ToString text. For example an Integer32 of 42 is matched
        // as the float 42. Any other type yields an error result naming the type.
        if (value is Integer32)
          result = Evaluation.EvaluationResult.NewEvaluatedOK(rule, Evaluation.Matches(op, baseValue, SnmpValue.NewFloat(((Integer32)value).Value)));
        else if (value is UInteger32)
          result = Evaluation.EvaluationResult.NewEvaluatedOK(rule, Evaluation.testUInt(op, baseValue, ((UInteger32)value).Value));
        else if (value is Counter64)
          result = Evaluation.EvaluationResult.NewEvaluatedOK(rule, Evaluation.testULong(op, baseValue, ((Counter64)value).Value));
        else if (value is OctetString)
          result = Evaluation.EvaluationResult.NewEvaluatedOK(rule, Evaluation.Matches(op, baseValue, SnmpValue.NewString(value.ToString())));
        else
          result = Evaluation.EvaluationResult.NewEvaluatedError(rule, "Cannot evaluate a value of type " + safeToType<AsnType>(value));
      }
      // The input pair passes through unchanged and the third item is always Some, error results
      // included.
      return new Tuple<ValidatedRequest, FSharpOption<SnmpPacket>, FSharpOption<Evaluation.EvaluationResult>>(pair.Item1, pair.Item2, FSharpOption<Evaluation.EvaluationResult>.Some(result));
    }

    /// <summary>
    /// Maps one request's data, reply and evaluation to an output monitor; None data gives None, so
    /// a request without MonitorData yields no monitor.
    /// </summary>
    public static FSharpOption<SnmpMonitorStruct> createMonitorStruct(FSharpOption<MonitorData> data, FSharpOption<SnmpPacket> packet, FSharpOption<Evaluation.EvaluationResult> result){
      if (data == null) return null;
      // OID, rule text and enabled flag come from the request data, so they are filled even when
      // no reply arrived.
      SnmpMonitorStruct monitor = new SnmpMonitorStruct { OID = data.Value.Oid, Rule = data.Value.Rule.Expression, IsEnabled = data.Value.Rule.IsEnabled };
      // Value is set only for a Response with at least one varbind, from the first varbind's text;
      // otherwise it keeps its default.
      if (packet != null && packet.Value.Pdu.Type == PduType.Response && packet.Value.Pdu.VbList.Count > 0)
        monitor.Value = packet.Value.Pdu.VbList[0].Value.ToString();
      if (result != null){
        bool ok = false;
        string error = null;
        // IsOK is written only when TryGetOK returns true, and Error only when TryGetFailure does;
        // a field not written keeps its default.
        if (result.Value.TryGetOK(ref ok)) monitor.IsOK = ok;
        if (result.Value.TryGetFailure(ref error)) monitor.Error = error;
      }
      return FSharpOption<SnmpMonitorStruct>.Some(monitor);
    }

    /// <summary>
    /// Writes the V3 settings of the request back into the device and maps its monitor.
    /// </summary>
    internal static FSharpOption<SnmpMonitorStruct> createV3MonitorStruct(SnmpDeviceStruct device, Tuple<ValidatedRequest, FSharpOption<SnmpPacket>, FSharpOption<Evaluation.EvaluationResult>> i, Request request, Unit unitVar){
      // The cast throws InvalidCastException for a V1 or V2 request, so only V3 requests may reach
      // this mapper.
      V3RequestData v3Data = ((Request.V3Request)request).item;
      V3SecurityData sd = v3Data.SecurityData;
      // Each security level writes only the fields it carries: Username sets the user,
      // Authorization adds password and authentication protocol, Privacy adds the encryption key
      // and cipher as well. Fields a level lacks, such as Authentication for Username, keep
      // whatever the device already held.
      if (sd.Tag == 0){
        device.V3User = ((V3SecurityData.Username)sd).item.Item;
      }
      else if (sd.Tag == 1){
        V3SecurityData.Authorization a = (V3SecurityData.Authorization)sd;
        device.V3User = a.item1.Item;
        device.V3Password = a.item2.Item;
        device.Authentication = a.item3;
      }
      else if (sd.Tag == 2){
        V3SecurityData.Privacy p = (V3SecurityData.Privacy)sd;
        device.V3User = p.item1.Item;
        device.V3Password = p.item2.Item;
        device.Authentication = p.item3;
        device.V3EncryptionKey = p.item4.Item;
        device.Encryption = p.item5;
      }
      else {
        // Unknown holds optional parts; each None becomes null on the device, while Authentication
        // and Encryption are left as they were.
        V3SecurityData.Unknown u = (V3SecurityData.Unknown)sd;
        device.V3User = u.item1 == null ? null : u.item1.Value.Item;
        device.V3Password = u.item2 == null ? null : u.item2.Value.Item;
        device.V3EncryptionKey = u.item3 == null ? null : u.item3.Value.Item;
      }
      // A None context is written as null, replacing any context the device had.
      device.V3Context = v3Data.context == null ? null : v3Data.context.Value;
      // The monitor itself is built by createMonitorStruct from the V3 data's MonitorData, the
      // reply and the evaluation.
      return createMonitorStruct(v3Data.Data, i.Item2, i.Item3);
    }

    /// <summary>
    /// Evaluates every result and builds the groups, their devices and monitors.
    /// </summary>
    public static List<SnmpGroupStruct> CreateGroups(FSharpList<Tuple<ValidatedRequest, FSharpOption<SnmpPacket>>> results){
      // One converter from F# lists to List<T>, handed to the group builder and specialised at the
      // end for the group list itself.
      FSharpTypeFunc toCSharpList = new Api.ListToListSpecializer();
      // Each (request, reply) pair first gains its rule evaluation, so grouping works on triples.
      FSharpList<Tuple<ValidatedRequest, FSharpOption<SnmpPacket>, FSharpOption<Evaluation.EvaluationResult>>> evaluated = ListModule.Map(new Api.RuleEvaluator(), results);
      // Groups the triples by the key RequestGroupIndexProjector gives, reshapes each group with
      // GroupByRequestKey and builds one SnmpGroupStruct per group. The sequence is lazy; nothing
      // runs until SeqModule.ToList below.
      IEnumerable<SnmpGroupStruct> groups = SeqModule.Map(new Api.GroupStructBuilder(toCSharpList), SeqModule.Map(new Api.GroupByRequestKey(), SeqModule.GroupBy(new Api.RequestGroupIndexProjector(), evaluated)));
      // Specialize picks the SnmpGroupStruct form of the converter, which turns the F# list into
      // the List returned.
      return ((FSharpFunc<FSharpList<SnmpGroupStruct>, List<SnmpGroupStruct>>)toCSharpList.Specialize<SnmpGroupStruct>()).Invoke(SeqModule.ToList(groups));
    }

    internal sealed partial class NetworkResultsDelay
    {
      /// <summary>
      /// State held for a deferred network run: the shared socket and the validated requests it
      /// works on.
      /// </summary>
      public UdpClient udp;
      public FSharpList<Api.ValidatedRequest> validatedRequests;
    }

    internal partial class MonitorMapper
    {
      /// <summary>
      /// Builds a fresh MonitorStructMapper for its group and device on every call and applies it
      /// to one evaluated triple.
      /// </summary>
      public override FSharpOption<SnmpMonitorStruct> Invoke(Tuple<ValidatedRequest, FSharpOption<SnmpPacket>, FSharpOption<Evaluation.EvaluationResult>> i)
        => new Api.MonitorStructMapper(group, device).Invoke(i);
    }

    /// <summary>
    /// A deferred single UDP receive: each run issues BeginReceive and EndReceive on udp and yields
    /// the datagram together with the endpoint it came from.
    /// </summary>
    [Serializable]
    internal sealed class AsyncReceiveBody : FSharpFunc<Unit, FSharpAsync<Tuple<byte[], IPEndPoint>>>
    {
      public UdpClient udp;
      public IPEndPoint fromEndPoint;
      internal AsyncReceiveBody(UdpClient udp, IPEndPoint fromEndPoint) { this.udp = udp; this.fromEndPoint = fromEndPoint; }
      public override FSharpAsync<Tuple<byte[], IPEndPoint>> Invoke(Unit unitVar){
        // EndReceive overwrites its ref argument with the sender, so a local copy is passed; the
        // field stays as given and each run starts from it.
        IPEndPoint endPoint = fromEndPoint;
        return FSharpAsync.FromBeginEnd(
          FSharpFunc<Tuple<AsyncCallback, object>, IAsyncResult>.FromConverter(t => udp.BeginReceive(t.Item1, t.Item2)),
          FSharpFunc<IAsyncResult, Tuple<byte[], IPEndPoint>>.FromConverter(ar => new Tuple<byte[], IPEndPoint>(udp.EndReceive(ar, ref endPoint), endPoint)),
          null);
      }
    }

    /// <summary>
    /// Function form of V3Username.fromString, so null or empty text gives None; the two classes
    /// below do the same for passwords and encryption keys.
    /// </summary>
    [Serializable]
    internal sealed class ToV3Username : FSharpFunc<string, FSharpOption<V3Username>>
    {
      public override FSharpOption<V3Username> Invoke(string a) => V3Username.fromString(a);
    }

    [Serializable]
    internal sealed class ToV3Password : FSharpFunc<string, FSharpOption<V3Password>>
    {
      public override FSharpOption<V3Password> Invoke(string a) => V3Password.fromString(a);
    }

    [Serializable]
    internal sealed class ToV3EncryptionKey : FSharpFunc<string, FSharpOption<V3EncryptionKey>>
    {
      public override FSharpOption<V3EncryptionKey> Invoke(string a) => V3EncryptionKey.fromString(a);
    }

    /// <summary>
    /// The validation checks as function values, one each for the IP address, the OID and the V3
    /// security data, each deciding Good or Bad for one request.
    /// </summary>
    [Serializable]
    internal sealed class ValidateFirstCheck : FSharpFunc<Request, ValidatedRequest>
    {
      public override ValidatedRequest Invoke(Request r) => Api.ValidateIP(r);
    }

    [Serializable]
    internal sealed class ValidateSecondCheck : FSharpFunc<Request, ValidatedRequest>
    {
      public override ValidatedRequest Invoke(Request r) => Api.ValidateOID(r);
    }

    [Serializable]
    internal sealed class ValidateThirdCheck : FSharpFunc<Request, ValidatedRequest>
    {
      public override ValidatedRequest Invoke(Request r) => Api.ValidateV3SecurityData(r);
    }

    /// <summary>
    /// Marks the request Good when the host's filter accepts its MonitorData and Bad otherwise; the
    /// filter receives None for a request without data.
    /// </summary>
    [Serializable]
    internal sealed class ValidateFilterCheck : FSharpFunc<Request, ValidatedRequest>
    {
      public ApiCallFilter apiCallFilter;
      internal ValidateFilterCheck(ApiCallFilter apiCallFilter) { this.apiCallFilter = apiCallFilter; }
      public override ValidatedRequest Invoke(Request r)
        => apiCallFilter.apply(Api.GetRequestData(r)) ? ValidatedRequest.NewGood(r) : ValidatedRequest.NewBad(r);
    }

    /// <summary>
    /// Turns a check on a Request into a step on a ValidatedRequest by applying it through
    /// Api.bind; the First to Filter subclasses add nothing but a distinct type for each stage.
    /// </summary>
    [Serializable]
    internal abstract class ValidateBind : FSharpFunc<ValidatedRequest, ValidatedRequest>
    {
      public FSharpFunc<Request, ValidatedRequest> check;
      internal ValidateBind(FSharpFunc<Request, ValidatedRequest> check) { this.check = check; }
      public override ValidatedRequest Invoke(ValidatedRequest x) => Api.bind(check, x);
    }

    [Serializable]
    internal sealed class ValidateBindFirst : ValidateBind { internal ValidateBindFirst(FSharpFunc<Request, ValidatedRequest> check) : base(check) { } }

    [Serializable]
    internal sealed class ValidateBindSecond : ValidateBind { internal ValidateBindSecond(FSharpFunc<Request, ValidatedRequest> check) : base(check) { } }

    [Serializable]
    internal sealed class ValidateBindThird : ValidateBind { internal ValidateBindThird(FSharpFunc<Request, ValidatedRequest> check) : base(check) { } }

    [Serializable]
    internal sealed class ValidateBindFilter : ValidateBind { internal ValidateBindFilter(FSharpFunc<Request, ValidatedRequest> check) : base(check) { } }

    /// <summary>
    /// Starts a chain: the raw request enters as Good and runs through the first bound step.
    /// </summary>
    [Serializable]
    internal sealed class ValidateLiftFirst : FSharpFunc<Request, ValidatedRequest>
    {
      public FSharpFunc<ValidatedRequest, ValidatedRequest> bound;
      internal ValidateLiftFirst(FSharpFunc<ValidatedRequest, ValidatedRequest> bound) { this.bound = bound; }
      public override ValidatedRequest Invoke(Request r) => bound.Invoke(ValidatedRequest.NewGood(r));
    }

    /// <summary>
    /// Extends a chain: runs the pipeline built so far, then feeds its ValidatedRequest to the next
    /// bound step, so stages run in the order they were nested.
    /// </summary>
    [Serializable]
    internal abstract class ValidateThen : FSharpFunc<Request, ValidatedRequest>
    {
      public FSharpFunc<Request, ValidatedRequest> pipeline;
      public FSharpFunc<ValidatedRequest, ValidatedRequest> bound;
      internal ValidateThen(FSharpFunc<Request, ValidatedRequest> pipeline, FSharpFunc<ValidatedRequest, ValidatedRequest> bound) { this.pipeline = pipeline; this.bound = bound; }
      public override ValidatedRequest Invoke(Request r) => bound.Invoke(pipeline.Invoke(r));
    }

    [Serializable]
    internal sealed class ValidateThenSecond : ValidateThen { internal ValidateThenSecond(FSharpFunc<Request, ValidatedRequest> pipeline, FSharpFunc<ValidatedRequest, ValidatedRequest> bound) : base(pipeline, bound) { } }

    [Serializable]
    internal sealed class ValidateThenThird : ValidateThen { internal ValidateThenThird(FSharpFunc<Request, ValidatedRequest> pipeline, FSharpFunc<ValidatedRequest, ValidatedRequest> bound) : base(pipeline, bound) { } }

    [Serializable]
    internal sealed class ValidateThenFilter : ValidateThen { internal ValidateThenFilter(FSharpFunc<Request, ValidatedRequest> pipeline, FSharpFunc<ValidatedRequest, ValidatedRequest> bound) : base(pipeline, bound) { } }

    /// <summary>
    /// Predicate that is true when f1 applied to the fixed x equals f2 applied to the candidate,
    /// compared with F# structural equality.
    /// </summary>
    [Serializable]
    internal sealed class MarryUpMatch<c, a, b> : FSharpFunc<c, bool>
    {
      public FSharpFunc<a, b> f1;
      public FSharpFunc<c, b> f2;
      public a x;
      internal MarryUpMatch(FSharpFunc<a, b> f1, FSharpFunc<c, b> f2, a x) { this.f1 = f1; this.f2 = f2; this.x = x; }
      public override bool Invoke(c v) => LanguagePrimitives.HashCompare.GenericEqualityIntrinsic(f1.Invoke(x), f2.Invoke(v));
    }

    /// <summary>
    /// Predicate over map entries: keeps a key when l holds a Some whose first item equals it; None
    /// entries and the entry's value play no part. For l = [Some(1, ()); None; Some(3, ())] keys 1
    /// and 3 are kept and 2 is dropped.
    /// </summary>
    [Serializable]
    internal sealed class FilterSendMapKeep<a, b, c> : OptimizedClosures.FSharpFunc<a, b, bool>
    {
      public FSharpList<FSharpOption<Tuple<a, c>>> l;
      internal FilterSendMapKeep(FSharpList<FSharpOption<Tuple<a, c>>> l) { this.l = l; }
      public override bool Invoke(a key, b value)
        => ListModule.Exists(FSharpFunc<FSharpOption<Tuple<a, c>>, bool>.FromConverter(x => x != null && LanguagePrimitives.HashCompare.GenericEqualityIntrinsic(x.Value.Item1, key)), l);
    }

    /// <summary>
    /// A deferred send of bytes to endpoint through AsyncSend, with the send's result discarded.
    /// </summary>
    [Serializable]
    internal sealed class SendPacketBody : FSharpFunc<Unit, FSharpAsync<Unit>>
    {
      public UdpClient udp;
      public byte[] bytes;
      public IPEndPoint endpoint;
      internal SendPacketBody(UdpClient udp, byte[] bytes, IPEndPoint endpoint) { this.udp = udp; this.bytes = bytes; this.endpoint = endpoint; }
      public override FSharpAsync<Unit> Invoke(Unit unitVar) => FSharpAsync.Ignore(Api.AsyncSend(udp, bytes, endpoint));
    }

    /// <summary>
    /// Runs the given asyncs one after another in sequence order, each awaited before the next
    /// starts; an empty sequence completes at once.
    /// </summary>
    [Serializable]
    internal sealed class RunAllBody : FSharpFunc<Unit, FSharpAsync<Unit>>
    {
      public IEnumerable<FSharpAsync<Unit>> f;
      internal RunAllBody(IEnumerable<FSharpAsync<Unit>> f) { this.f = f; }
      public override FSharpAsync<Unit> Invoke(Unit unitVar)
        => ExtraTopLevelOperators.DefaultAsyncBuilder.For(f, FSharpFunc<FSharpAsync<Unit>, FSharpAsync<Unit>>.FromConverter(a => a));
    }

    /// <summary>
    /// The collector mailbox: keeps the datagrams posted as Received and hands them over, and
    /// forgets them, on Collect.
    /// </summary>
    [Serializable]
    internal sealed class CollectorBody : FSharpFunc<FSharpMailboxProcessor<CollectorMsg>, FSharpAsync<Unit>>
    {
      /// <summary>
      /// The receive loop starts with nothing buffered.
      /// </summary>
      public override FSharpAsync<Unit> Invoke(FSharpMailboxProcessor<CollectorMsg> inbox) => Api.postReceived(inbox, FSharpList<byte[]>.Empty);
    }

    /// <summary>
    /// One turn of the collector loop, with n holding the datagrams buffered so far, newest first.
    /// </summary>
    [Serializable]
    internal sealed class PostReceivedBody : FSharpFunc<Unit, FSharpAsync<Unit>>
    {
      public FSharpMailboxProcessor<CollectorMsg> inbox;
      public FSharpList<byte[]> n;
      internal PostReceivedBody(FSharpMailboxProcessor<CollectorMsg> inbox, FSharpList<byte[]> n) { this.inbox = inbox; this.n = n; }
      public override FSharpAsync<Unit> Invoke(Unit unitVar)
        => ExtraTopLevelOperators.DefaultAsyncBuilder.Bind(inbox.Receive(null), FSharpFunc<CollectorMsg, FSharpAsync<Unit>>.FromConverter(msg => {
          // A Received datagram is consed onto the front and the loop continues; receiving A then
          // B leaves [B; A].
          if (msg is CollectorMsg.Received)
            return Api.postReceived(inbox, FSharpList<byte[]>.Cons(((CollectorMsg.Received)msg).item, n));
          ((CollectorMsg.Collect)msg).item.Reply(ListModule.Reverse(n));
          return Api.postReceived(inbox, FSharpList<byte[]>.Empty);
        }));
    }

    /// <summary>
    /// Maps a request to its id and the send of its encoded packet to the device's port 161.
    /// </summary>
    [Serializable]
    internal sealed class RequestSender : FSharpFunc<Request, Tuple<int, FSharpAsync<Unit>>>
    {
      public UdpClient udp;
      public FSharpFunc<Request, byte[]> enc;
      internal RequestSender(UdpClient udp, FSharpFunc<Request, byte[]> enc) { this.udp = udp; this.enc = enc; }
      /// <summary>
      /// The send is an async that does nothing until run, so the collect loop can run it again to
      /// resend. IPAddress.Parse throws FormatException when Target is not a literal IP address.
      /// </summary>
      public override Tuple<int, FSharpAsync<Unit>> Invoke(Request r)
        => new Tuple<int, FSharpAsync<Unit>>(Api.GetRequestIdentity(r).id, Api.sendPacket(udp, enc.Invoke(r), new IPEndPoint(IPAddress.Parse(Api.GetRequestIdentity(r).Target), 161)));
    }

    /// <summary>
    /// Deferred start of the receive loop at n = 0.
    /// </summary>
    [Serializable]
    internal sealed class StartSendingBody : FSharpFunc<Unit, FSharpAsync<Unit>>
    {
      public UdpClient udp;
      public IPEndPoint endpoint;
      public FSharpMailboxProcessor<CollectorMsg> collector;
      public int count;
      internal StartSendingBody(UdpClient udp, IPEndPoint endpoint, FSharpMailboxProcessor<CollectorMsg> collector, int count) { this.udp = udp; this.endpoint = endpoint; this.collector = collector; this.count = count; }
      public override FSharpAsync<Unit> Invoke(Unit unitVar) => Api.sendLoop(udp, endpoint, collector, count, 0);
    }

    /// <summary>
    /// Receives on udp and posts each datagram to the collector until count came. It runs
    /// fire-and-forget, so a closed socket or a collector that is gone ends it quietly.
    /// </summary>
    [Serializable]
    internal sealed class SendLoopBody : FSharpFunc<Unit, FSharpAsync<Unit>>
    {
      public UdpClient udp;
      public IPEndPoint endpoint;
      public FSharpMailboxProcessor<CollectorMsg> collector;
      public int count;
      /// <summary>
      /// n counts datagrams received so far; the loop ends once it reaches count.
      /// </summary>
      public int n;
      internal SendLoopBody(UdpClient udp, IPEndPoint endpoint, FSharpMailboxProcessor<CollectorMsg> collector, int count, int n) { this.udp = udp; this.endpoint = endpoint; this.collector = collector; this.count = count; this.n = n; }
      public override FSharpAsync<Unit> Invoke(Unit unitVar){
        FSharpAsyncBuilder builder = ExtraTopLevelOperators.DefaultAsyncBuilder;
        // A count of zero or less ends the loop before any receive.
        if (n >= count) return builder.Zero();
        // Any exception from the receive or the post becomes false, which ends the loop instead of
        // surfacing the error.
        FSharpAsync<bool> received = builder.TryWith(
          builder.Bind(Api.AsyncReceive(udp, endpoint), FSharpFunc<Tuple<byte[], IPEndPoint>, FSharpAsync<bool>>.FromConverter(d => {
            collector.Post(CollectorMsg.NewReceived(d.Item1));
            return builder.Return(true);
          })),
          FSharpFunc<Exception, FSharpAsync<bool>>.FromConverter(e => builder.Return(false)));
        // Recurses with n + 1 only after a successful receive; with count 3 the loop stops after
        // the third datagram.
        return builder.Bind(received, FSharpFunc<bool, FSharpAsync<Unit>>.FromConverter(ok => ok ? Api.sendLoop(udp, endpoint, collector, count, n + 1) : builder.Zero()));
      }
    }

    /// <summary>
    /// One round: sends every pending request, waits, collects and decodes the datagrams, keeps
    /// the results of pending ids and drops the answered ids; loops until none is pending or the
    /// time is up.
    /// </summary>
    [Serializable]
    internal sealed class CollectLoopBody<a> : FSharpFunc<Unit, FSharpAsync<FSharpList<a>>>
    {
      /// <summary>
      /// Decodes a datagram to Some(id, result), or None.
      /// </summary>
      public FSharpFunc<byte[], FSharpOption<Tuple<int, a>>> dec;
      public FSharpMailboxProcessor<CollectorMsg> collector;
      /// <summary>
      /// Only read here; once it passes 3000 ms no new round starts.
      /// </summary>
      public Stopwatch timer;
      /// <summary>
      /// Maps each still pending id to the send of its request; entries leave it as their replies
      /// arrive.
      /// </summary>
      public FSharpMap<int, FSharpAsync<Unit>> m;
      /// <summary>
      /// Results gathered in earlier rounds, oldest first.
      /// </summary>
      public FSharpList<a> xr;
      internal CollectLoopBody(FSharpFunc<byte[], FSharpOption<Tuple<int, a>>> dec, FSharpMailboxProcessor<CollectorMsg> collector, Stopwatch timer, FSharpMap<int, FSharpAsync<Unit>> m, FSharpList<a> xr) { this.dec = dec; this.collector = collector; this.timer = timer; this.m = m; this.xr = xr; }
      public override FSharpAsync<FSharpList<a>> Invoke(Unit unitVar){
        FSharpAsyncBuilder builder = ExtraTopLevelOperators.DefaultAsyncBuilder;
        // The limit is checked only at the start of a round, so a round begun just under 3000 ms
        // still runs its sends and its 500 ms wait to the end.
        if (m.IsEmpty || timer.ElapsedMilliseconds > 3000) return builder.Return(xr);
        // Every pending request is sent again, the loop waits 500 ms for replies, then takes all
        // datagrams buffered in the collector, which also empties it.
        FSharpAsync<FSharpList<byte[]>> collect = builder.Bind(Api.runAll(m.Values), FSharpFunc<Unit, FSharpAsync<FSharpList<byte[]>>>.FromConverter(_ =>
          builder.Bind(FSharpAsync.Sleep(500), FSharpFunc<Unit, FSharpAsync<FSharpList<byte[]>>>.FromConverter(__ =>
            collector.PostAndAsyncReply(FSharpFunc<FSharpAsyncReplyChannel<FSharpList<byte[]>>, CollectorMsg>.FromConverter(CollectorMsg.NewCollect), null)))));
        return builder.Bind(collect, FSharpFunc<FSharpList<byte[]>, FSharpAsync<FSharpList<a>>>.FromConverter(datagrams => {
          // Only decoded datagrams whose id is still pending count; replies for ids answered in an
          // earlier round or never sent are dropped.
          FSharpList<FSharpOption<Tuple<int, a>>> answered = ListModule.Filter(FSharpFunc<FSharpOption<Tuple<int, a>>, bool>.FromConverter(r => r != null && m.ContainsKey(r.Value.Item1)), ListModule.Map(dec, datagrams));
          // For each pending key: None if answered now, Some(k, ()) if still waiting. Example:
          // pending 0, 1, 2 and replies decoding to 1 and 5 give [Some 0; None; Some 2], and only
          // the result for 1 is added.
          FSharpList<FSharpOption<Tuple<int, Unit>>> pending = SeqModule.ToList(SeqModule.Map(FSharpFunc<int, FSharpOption<Tuple<int, Unit>>>.FromConverter(k =>
            ListModule.Exists(FSharpFunc<FSharpOption<Tuple<int, a>>, bool>.FromConverter(r => r.Value.Item1 == k), answered) ? null : FSharpOption<Tuple<int, Unit>>.Some(new Tuple<int, Unit>(k, null))), m.Keys));
          FSharpList<a> results = ListModule.Append(xr, ListModule.Map(FSharpFunc<FSharpOption<Tuple<int, a>>, a>.FromConverter(r => r.Value.Item2), answered));
          // Continues with the map narrowed through filterSendMap by pending and with the grown
          // result list.
          return Api.collectLoop(dec, collector, timer, Api.filterSendMap(m, pending), results);
        }));
      }
    }

    /// <summary>
    /// Reads a JSON array of groups and makes one request for each monitor of each device.
    /// </summary>
    [Serializable]
    internal sealed class RequestParser : FSharpFunc<string, FSharpList<Request>>
    {
      public override FSharpList<Request> Invoke(string json){
        List<Request> requests = new List<Request>();
        // An empty array yields no requests; every group needs a Devices list and every device a
        // Monitors list.
        List<SnmpGroupStruct> groups = JsonConvert.DeserializeObject<List<SnmpGroupStruct>>(json);
        for (int groupIndex = 0; groupIndex < groups.Count; groupIndex++){
          SnmpGroupStruct g = groups[groupIndex];
          for (int deviceIndex = 0; deviceIndex < g.Devices.Count; deviceIndex++){
            SnmpDeviceStruct d = g.Devices[deviceIndex];
            // One IdInfo per device, shared by the requests of all its monitors, with id 0 for
            // every request; RequestTransformer is what gives a request another id.
            IdInfo id = new IdInfo(0, groupIndex, deviceIndex, g.Name, d.Name, d.IsEnabled, d.IPAddress, d.SnmpVersion, Api.stringOption(d.DeviceUID), Api.stringOption(d.MonitorUID), d.SendsEmail, d.CreatesTicket, d.Severity);
            foreach (SnmpMonitorStruct monitor in d.Monitors){
              FSharpOption<MonitorData> data = FSharpOption<MonitorData>.Some(new MonitorData(monitor.OID, new Rule(monitor.Rule, monitor.IsEnabled)));
              // SnmpVersion 2 and 3 pick those versions; any other number builds a V1 request. V3
              // requests start with Timing None.
              requests.Add(d.SnmpVersion == 2 ? Request.NewV2Request(new V2RequestData(id, data, Api.stringOption(d.Community)))
                : d.SnmpVersion == 3 ? Request.NewV3Request(new V3RequestData(data, id, Api.stringOption(d.V3Context), Api.createV3SecurityData(d), null))
                : Request.NewV1Request(new V1RequestData(id, data, Api.stringOption(d.Community))));
            }
          }
        }
        return ListModule.OfSeq(requests);
      }
    }

    /// <summary>
    /// Reads the MonitorData of the request a ValidatedRequest wraps.
    /// </summary>
    [Serializable]
    internal sealed class MonitorDataExtractor : FSharpFunc<ValidatedRequest, FSharpOption<MonitorData>>
    {
      public override FSharpOption<MonitorData> Invoke(ValidatedRequest r) => Api.GetRequestData(Api.UnwrapRequest(r));
    }

    /// <summary>
    /// Gives the request the id i.
    /// </summary>
    [Serializable]
    internal sealed class RequestTransformer : OptimizedClosures.FSharpFunc<int, Request, Request>
    {
      /// <summary>
      /// Rebuilds r with an IdInfo equal to the old one except for id; version, data, community or
      /// V3 context, security data and timing are kept.
      /// </summary>
      public override Request Invoke(int i, Request r){
        IdInfo x = Api.GetRequestIdentity(r);
        IdInfo id = new IdInfo(i, x.GroupIndex, x.DeviceIndex, x.GroupName, x.DeviceName, x.IsEnabled, x.Target, x.SnmpVersion, x.DeviceUID, x.MonitorUID, x.SendsEmail, x.CreatesTicket, x.Severity);
        if (r is Request.V2Request){
          V2RequestData v2 = ((Request.V2Request)r).item;
          return Request.NewV2Request(new V2RequestData(id, v2.Data, v2.Community));
        }
        if (r is Request.V3Request){
          V3RequestData v3 = ((Request.V3Request)r).item;
          return Request.NewV3Request(new V3RequestData(v3.Data, id, v3.context, v3.SecurityData, v3.Timing));
        }
        // Neither V2 nor V3 means V1, since Request has only these three cases.
        V1RequestData v1 = ((Request.V1Request)r).item;
        return Request.NewV1Request(new V1RequestData(id, v1.Data, v1.Community));
      }
    }

    [Serializable]
    internal sealed class RequestListTransformer : FSharpFunc<FSharpList<Request>, FSharpList<Request>>
    {
      public FSharpFunc<int, FSharpFunc<Request, Request>> transformer;
      internal RequestListTransformer(FSharpFunc<int, FSharpFunc<Request, Request>> transformer) { this.transformer = transformer; }
      /// <summary>
      /// MapIndexed passes each request's position, so the list [a; b; c] gets ids 0, 1, 2 and ids
      /// are unique within one list.
      /// </summary>
      public override FSharpList<Request> Invoke(FSharpList<Request> requests) => ListModule.MapIndexed(transformer, requests);
    }
  }
}
