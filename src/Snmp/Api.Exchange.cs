/*
 * Runs a two-phase SNMP get exchange over one UdpClient. In the discovery phase, version 3
 * discovery packets go out for good requests that are not version 2, and each reply's engine ID,
 * boots, time and max message size are copied into the matching version 3 request. In the get
 * phase, the sendable requests are encoded as Get packets, and each validated request is paired
 * with the reply whose request ID matches. Each phase supplies an encoder from request to bytes
 * and a decoder from bytes to an optional (ID, packet) pair, and marryUp pairs replies to requests
 * through one key function per side. SendBody and CollectingBody run one exchange through a
 * mailbox processor. ResultEvaluator then evaluates rules only for answered, enabled good
 * requests.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Collections;

namespace Snmp
{
  public static partial class Api
  {
    /// <summary>
    /// This is the body of the collecting computation. It builds the encoded sends, starts the
    /// retry awaiter against the mailbox, and then gathers the decoded replies through collectLoop.
    /// </summary>
    [Serializable]
    internal class CollectingBody<a> : FSharpFunc<FSharpMailboxProcessor<CollectorMsg>, FSharpAsync<FSharpList<a>>>
    {
       public global::System.Net.Sockets.UdpClient udp;
       public global::Microsoft.FSharp.Collections.FSharpList<Request> requests;
       public FSharpFunc<Request, byte[]> enc;
       /// <summary>
       /// dec turns a received datagram into an optional pair, where the int is the ID read from
       /// the reply, the same kind of identity ID that keys the sends map.
       /// </summary>
       public FSharpFunc<byte[], FSharpOption<Tuple<int, a>>> dec;
       public global::System.Net.IPEndPoint endpoint;
       internal CollectingBody (global::System.Net.Sockets.UdpClient udp, global::Microsoft.FSharp.Collections.FSharpList<Request> requests, FSharpFunc<Request, byte[]> enc, FSharpFunc<byte[], FSharpOption<Tuple<int, a>>> dec, global::System.Net.IPEndPoint endpoint)
      {
        this.udp = udp;
        this.requests = requests;
        this.enc = enc;
        this.dec = dec;
        this.endpoint = endpoint;
      }
      public override FSharpAsync<FSharpList<a>> Invoke (FSharpMailboxProcessor<CollectorMsg> _arg2)
      {
        // RequestSender turns each request into an (id, send action) pair, and Map.ofList keys
        // them by id, so with duplicate IDs only the last action is kept.
        FSharpMap<int, FSharpAsync<Unit>> sends = MapModule.OfList<int, FSharpAsync<Unit>>(ListModule.Map<Request, Tuple<int, FSharpAsync<Unit>>>(new Api.RequestSender(udp, enc), requests));
        // The stopwatch is started before any sending begins and handed to collectLoop, so any
        // elapsed time it reads counts from just before the first send.
        global::System.Diagnostics.Stopwatch stopwatch = new global::System.Diagnostics.Stopwatch();
        stopwatch.Start();
        // The count passed is the number of distinct IDs, not of requests: requests with IDs 5, 5
        // and 7 give a count of 2.
        FSharpAsync<Unit> awaiterOfRetry = Api.startSending(udp, endpoint, _arg2, sends.Count);
        // The sender runs in the background without being awaited, while collectLoop below works
        // against the same mailbox concurrently.
        FSharpAsync.Start(awaiterOfRetry, null);
        return Api.collectLoop<a>(dec, _arg2, stopwatch, sends, FSharpList<a>.Empty);
      }
    }

    /// <summary>
    /// Runs one send-and-collect exchange: a fresh mailbox processor running CollectorBody is
    /// handed to CollectingBody inside Using, so the processor is disposed once the collected list
    /// is produced or the computation fails.
    /// </summary>
    [Serializable]
    internal class SendBody<a> : FSharpFunc<Unit, FSharpAsync<FSharpList<a>>>
    {
       public global::System.Net.Sockets.UdpClient udp;
       public global::Microsoft.FSharp.Collections.FSharpList<Request> requests;
       public FSharpFunc<Request, byte[]> enc;
       public FSharpFunc<byte[], FSharpOption<Tuple<int, a>>> dec;
       internal SendBody (global::System.Net.Sockets.UdpClient udp, global::Microsoft.FSharp.Collections.FSharpList<Request> requests, FSharpFunc<Request, byte[]> enc, FSharpFunc<byte[], FSharpOption<Tuple<int, a>>> dec)
      {
        this.udp = udp;
        this.requests = requests;
        this.enc = enc;
        this.dec = dec;
      }
      public override FSharpAsync<FSharpList<a>> Invoke (Unit unitVar)
      {
        // This is a wildcard endpoint (any address, port 0), and it is passed down to startSending.
        global::System.Net.IPEndPoint endpoint = new global::System.Net.IPEndPoint(global::System.Net.IPAddress.Any, 0);
        // The processor is started before Using binds it, and the null cancellation-token argument
        // is F#'s None, so it runs under the default token.
        return ExtraTopLevelOperators.DefaultAsyncBuilder.Using<FSharpMailboxProcessor<CollectorMsg>, FSharpList<a>>(FSharpMailboxProcessor<CollectorMsg>.Start(new Api.CollectorBody(), null), new Api.CollectingBody<a>(udp, requests, enc, dec, endpoint));
      }
    }

    /// <summary>
    /// Final filter of the get phase, applied after Bad requests are dropped and the rest
    /// unwrapped.
    /// </summary>
    [Serializable]
    internal class RequestFilter : FSharpFunc<Request, bool>
    {
      public override bool Invoke (Request i)
      {
        if ((i is Request.V3Request))
        {
          Request.V3Request v3Request = (Request.V3Request)i;
          V3RequestData v3Data = v3Request.item;
          // A version 3 request is sent only once discovery has filled in the agent engine data.
          // Without it, PacketEncoder would fail when it reads Timing.Value. Requests of every
          // other version always pass.
          return v3Data.Timing != null;
        }
        return true;
      }
    }

    /// <summary>
    /// In the get phase this only sees Good requests, since ValidatedRequestFilter runs first.
    /// </summary>
    [Serializable]
    internal class RequestExtractor : FSharpFunc<ValidatedRequest, Request>
    {
      public override Request Invoke (ValidatedRequest i)
      {
        return Api.UnwrapRequest(i);
      }
    }

    /// <summary>
    /// Keeps every validated request that is not Bad.
    /// </summary>
    [Serializable]
    internal class ValidatedRequestFilter : FSharpFunc<ValidatedRequest, bool>
    {
      public override bool Invoke (ValidatedRequest i)
      {
        return !(i is ValidatedRequest.Bad);
      }
    }

    /// <summary>
    /// Builds a Get packet in the version the request's case names, with the request's OID as the
    /// only variable binding and its identity ID as the request ID.
    /// </summary>
    [Serializable]
    internal class PacketEncoder : FSharpFunc<Request, byte[]>
    {
      public override byte[] Invoke (Request i)
      {
        Request request = i;
        if (request is Request.V2Request)
        {
          Request.V2Request v2Request = (Request.V2Request)i;
          V2RequestData v2Data = v2Request.item;
          global::SnmpSharpNet.SnmpV2Packet pkt2 = Api.createV2Packet(v2Data);
          pkt2.Pdu.Type = global::SnmpSharpNet.PduType.Get;
          pkt2.Pdu.VbList.Add(Api.GetGoodRequestData(i).Oid);
          pkt2.Pdu.RequestId = Api.GetRequestIdentity(i).id;
          return pkt2.encode();
        }
        if (request is Request.V3Request)
        {
          Request.V3Request v3Request = (Request.V3Request)i;
          V3RequestData v3Data = v3Request.item;
          global::SnmpSharpNet.SnmpV3Packet pkt3 = Api.createV3Packet(v3Data);
          // Boots, time and max message size come from the discovery reply. This branch relies on
          // Timing being Some, which RequestFilter guarantees for sent requests.
          pkt3.SetEngineTime(v3Data.Timing.Value.EngineBoots, v3Data.Timing.Value.EngineTime);
          pkt3.MaxMessageSize = v3Data.Timing.Value.MaxMessageSize;
          pkt3.ScopedPdu.Type = global::SnmpSharpNet.PduType.Get;
          pkt3.ScopedPdu.VbList.Add(Api.GetGoodRequestData(i).Oid);
          // MessageId and the PDU request ID both take the identity ID, so a reply can be matched
          // on either field.
          pkt3.MessageId = Api.GetRequestIdentity(i).id;
          pkt3.Pdu.RequestId = Api.GetRequestIdentity(i).id;
          pkt3.USM.EngineId.Set(v3Data.Timing.Value.EngineId.ToArray());
          // The context engine ID is a copy of the authoritative engine ID learned in discovery.
          pkt3.ScopedPdu.ContextEngineId.Set(pkt3.USM.EngineId.ToArray());
          // context is an F# option, and null is None, so the context name stays at its default
          // unless one was given.
          if (v3Data.context != null)
          {
            pkt3.ScopedPdu.ContextName.Set(v3Data.context.Value);
          }
          return pkt3.encode();
        }
        // Any request that is neither V2 nor V3 is treated as V1 here.
        Request.V1Request v1Request = (Request.V1Request)i;
        V1RequestData v1Data = v1Request.item;
        global::SnmpSharpNet.SnmpV1Packet pkt1 = Api.createV1Packet(v1Data);
        pkt1.Pdu.Type = global::SnmpSharpNet.PduType.Get;
        pkt1.Pdu.VbList.Add(Api.GetGoodRequestData(i).Oid);
        pkt1.Pdu.RequestId = Api.GetRequestIdentity(i).id;
        return pkt1.encode();
      }
    }

    /// <summary>
    /// Predicate that is true for a request whose identity ID equals the captured id.
    /// </summary>
    [Serializable]
    internal class MessageIdMatches : FSharpFunc<Request, bool>
    {
      public int id;
      internal MessageIdMatches (int id)
      {
        this.id = id;
      }
      public override bool Invoke (Request i)
      {
        return Api.GetRequestIdentity(i).id == id;
      }
    }

    /// <summary>
    /// Decoder for the get phase, which dispatches on the version field read from the raw datagram.
    /// </summary>
    [Serializable]
    internal class RequestListDecoder : FSharpFunc<byte[], FSharpOption<Tuple<int, global::SnmpSharpNet.SnmpPacket>>>
    {
      public FSharpList<Request> valid;
      internal RequestListDecoder (FSharpList<Request> valid)
      {
        this.valid = valid;
      }
      public override FSharpOption<Tuple<int, global::SnmpSharpNet.SnmpPacket>> Invoke (byte[] i)
      {
        // The version field uses SNMP's wire numbering: 0 for version 1, 1 for version 2c and 3
        // for version 3.
        int protocolVersion = global::SnmpSharpNet.SnmpPacket.GetProtocolVersion(i, i.Length);
        switch (protocolVersion)
        {
          case 0:
          {
            global::SnmpSharpNet.SnmpV1Packet v1Packet = new global::SnmpSharpNet.SnmpV1Packet();
            int decodeResult1 = v1Packet.decode(i, i.Length);
            // Keyed by the PDU request ID, which PacketEncoder set to the request's identity ID.
            return FSharpOption<Tuple<int, global::SnmpSharpNet.SnmpPacket>>.Some(new Tuple<int, global::SnmpSharpNet.SnmpPacket>(v1Packet.Pdu.RequestId, v1Packet));
          }
          case 1:
          {
            global::SnmpSharpNet.SnmpV2Packet v2Packet = new global::SnmpSharpNet.SnmpV2Packet();
            int decodeResult2 = v2Packet.decode(i, i.Length);
            return FSharpOption<Tuple<int, global::SnmpSharpNet.SnmpPacket>>.Some(new Tuple<int, global::SnmpSharpNet.SnmpPacket>(v2Packet.Pdu.RequestId, v2Packet));
          }
          default:
            // Subtracting 3 makes case 0 match version 3: a value of 3 gives 0 and goes to
            // decodeV3Response, while 2 gives -1 and yields None, as does any other unknown value.
            switch (protocolVersion - 3)
            {
              case 0:
              {
                // valid is the same sendable list the get phase encoded, so version 3 decoding
                // sees exactly the requests that went out.
                return Api.decodeV3Response(valid, i, null);
              }
              default:
              {
                return FSharpOption<Tuple<int, global::SnmpSharpNet.SnmpPacket>>.None;
              }
            }
        }
      }
    }

    /// <summary>
    /// Request-side key for get-phase pairing: the identity ID of the unwrapped request, so a
    /// request with ID 42 pairs with a reply whose Pdu.RequestId is 42.
    /// </summary>
    [Serializable]
    internal class PollRequestKey : FSharpFunc<ValidatedRequest, int>
    {
      public override int Invoke (ValidatedRequest i)
      {
        return Api.GetRequestIdentity(Api.UnwrapRequest(i)).id;
      }
    }

    /// <summary>
    /// Reply-side key for get-phase pairing, the PDU request ID that RequestListDecoder also used.
    /// </summary>
    [Serializable]
    internal class PollReplyKey : FSharpFunc<global::SnmpSharpNet.SnmpPacket, int>
    {
      public override int Invoke (global::SnmpSharpNet.SnmpPacket i)
      {
        return i.Pdu.RequestId;
      }
    }

    /// <summary>
    /// Continuation of the get phase: pairs the decoded replies with the full validatedRequests
    /// list, not just the sent ones, so Bad requests and version 3 requests without engine data are
    /// passed to marryUp too.
    /// </summary>
    [Serializable]
    internal class ResponseCollector : FSharpFunc<FSharpList<global::SnmpSharpNet.SnmpPacket>, FSharpAsync<FSharpList<Tuple<ValidatedRequest, FSharpOption<global::SnmpSharpNet.SnmpPacket>>>>>
    {
      public FSharpList<ValidatedRequest> validatedRequests;
      internal ResponseCollector (FSharpList<ValidatedRequest> validatedRequests)
      {
        this.validatedRequests = validatedRequests;
      }
      public override FSharpAsync<FSharpList<Tuple<ValidatedRequest, FSharpOption<global::SnmpSharpNet.SnmpPacket>>>> Invoke (FSharpList<global::SnmpSharpNet.SnmpPacket> _arg1)
      {
        // marryUp starts from an empty accumulator, and its result is wrapped in an async that
        // completes at once.
        return ExtraTopLevelOperators.DefaultAsyncBuilder.Return<FSharpList<Tuple<ValidatedRequest, FSharpOption<global::SnmpSharpNet.SnmpPacket>>>>(Api.marryUp<ValidatedRequest, int, global::SnmpSharpNet.SnmpPacket>(validatedRequests, new Api.PollRequestKey(), _arg1, new Api.PollReplyKey(), FSharpList<Tuple<ValidatedRequest, FSharpOption<global::SnmpSharpNet.SnmpPacket>>>.Empty));
      }
    }

    /// <summary>
    /// Get phase for a list of validated requests: selects what can be sent, sends it, and returns
    /// each validated request with its optional reply.
    /// </summary>
    [Serializable]
    internal class NetworkResultsBody : FSharpFunc<Unit, FSharpAsync<FSharpList<Tuple<ValidatedRequest, FSharpOption<global::SnmpSharpNet.SnmpPacket>>>>>
    {
      public global::System.Net.Sockets.UdpClient udp;
      public FSharpList<ValidatedRequest> validatedRequests;
      internal NetworkResultsBody (global::System.Net.Sockets.UdpClient udp, FSharpList<ValidatedRequest> validatedRequests)
      {
        this.udp = udp;
        this.validatedRequests = validatedRequests;
      }
      public override FSharpAsync<FSharpList<Tuple<ValidatedRequest, FSharpOption<global::SnmpSharpNet.SnmpPacket>>>> Invoke (Unit unitVar)
      {
        // Order matters: Bad requests go first, then the rest are unwrapped, then version 3
        // requests without Timing go. For example, [Good V1 id 1, Bad, Good V3 id 3 with no
        // Timing] leaves only the V1 request with id 1.
        FSharpList<Request> sendable = ListModule.Filter<Request>(new Api.RequestFilter(), ListModule.Map<ValidatedRequest, Request>(new Api.RequestExtractor(), ListModule.Filter<ValidatedRequest>(new Api.ValidatedRequestFilter(), validatedRequests)));
        // The decoder gets the same sendable list that was sent, while ResponseCollector gets the
        // original full list.
        return ExtraTopLevelOperators.DefaultAsyncBuilder.Bind<FSharpList<global::SnmpSharpNet.SnmpPacket>, FSharpList<Tuple<ValidatedRequest, FSharpOption<global::SnmpSharpNet.SnmpPacket>>>>(Api.Send<global::SnmpSharpNet.SnmpPacket>(udp, sendable, new Api.PacketEncoder(), new Api.RequestListDecoder(sendable)), new Api.ResponseCollector(validatedRequests));
      }
    }

    [Serializable]
    internal class DiscoveryUnwrapper : FSharpFunc<ValidatedRequest, Request>
    {
      public override Request Invoke (ValidatedRequest i)
      {
        return Api.UnwrapRequest(i);
      }
    }

    /// <summary>
    /// Selects discovery targets: Good requests that are not version 2, which leaves version 1 and
    /// version 3 requests. Bad ones are rejected before the cast to Good.
    /// </summary>
    [Serializable]
    internal class DiscoveryFilter : FSharpFunc<ValidatedRequest, bool>
    {
      public override bool Invoke (ValidatedRequest i)
      {
        if (!(i is ValidatedRequest.Bad))
        {
          Request request = ((ValidatedRequest.Good)i).item;
          return !(request is Request.V2Request);
        }
        return false;
      }
    }

    /// <summary>
    /// Every discovery target gets the same version 3 discovery packet whatever its own version,
    /// with MessageId and scoped PDU request ID both set to its identity ID.
    /// </summary>
    [Serializable]
    internal class DiscoveryEncoder : FSharpFunc<Request, byte[]>
    {
      public override byte[] Invoke (Request i)
      {
        global::SnmpSharpNet.SnmpV3Packet pkt3 = global::SnmpSharpNet.SnmpV3Packet.DiscoveryRequest();
        pkt3.ScopedPdu.RequestId = Api.GetRequestIdentity(i).id;
        pkt3.MessageId = Api.GetRequestIdentity(i).id;
        return pkt3.encode();
      }
    }

    [Serializable]
    internal class DiscoveryDecoder : FSharpFunc<byte[], FSharpOption<Tuple<int, global::SnmpSharpNet.SnmpV3Packet>>>
    {
      public override FSharpOption<Tuple<int, global::SnmpSharpNet.SnmpV3Packet>> Invoke (byte[] i)
      {
        // A fresh discovery packet serves as the decode target, and the decode result is not
        // checked, so Some is returned whenever decode returns.
        global::SnmpSharpNet.SnmpV3Packet dr = global::SnmpSharpNet.SnmpV3Packet.DiscoveryRequest();
        int item2 = dr.decode(i, i.Length);
        // Keyed by MessageId here, while DiscoveryReplyKey pairs on the scoped PDU request ID.
        // DiscoveryEncoder sets both to the same ID, so a reply that echoes both fields matches in
        // each place.
        return FSharpOption<Tuple<int, global::SnmpSharpNet.SnmpV3Packet>>.Some(new Tuple<int, global::SnmpSharpNet.SnmpV3Packet>(dr.MessageId, dr));
      }
    }

    /// <summary>
    /// Request-side key for discovery pairing: the identity ID that DiscoveryEncoder wrote into the
    /// packet.
    /// </summary>
    [Serializable]
    internal class DiscoveryRequestKey : FSharpFunc<ValidatedRequest, int>
    {
      public override int Invoke (ValidatedRequest i)
      {
        return Api.GetRequestIdentity(Api.UnwrapRequest(i)).id;
      }
    }

    [Serializable]
    internal class DiscoveryReplyKey : FSharpFunc<global::SnmpSharpNet.SnmpV3Packet, int>
    {
      public override int Invoke (global::SnmpSharpNet.SnmpV3Packet i)
      {
        return i.ScopedPdu.RequestId;
      }
    }

    /// <summary>
    /// Folds one discovery result back into its validated request, producing the input the get
    /// phase filters on.
    /// </summary>
    [Serializable]
    internal class DiscoveryEngineApplier : FSharpFunc<Tuple<ValidatedRequest, FSharpOption<global::SnmpSharpNet.SnmpV3Packet>>, ValidatedRequest>
    {
      public override ValidatedRequest Invoke (Tuple<ValidatedRequest, FSharpOption<global::SnmpSharpNet.SnmpV3Packet>> tupledArg)
      {
        ValidatedRequest good = tupledArg.Item1;
        FSharpOption<global::SnmpSharpNet.SnmpV3Packet> response = tupledArg.Item2;
        // With no discovery reply, the request is returned unchanged, so a version 3 request keeps
        // Timing as None. RequestFilter then leaves it out of the get phase.
        if (response == null)
        {
          return good;
        }
        // The reply's USM fields give the agent's engine ID, boots and time, and its
        // MaxMessageSize becomes the limit PacketEncoder writes into later version 3 packets.
        global::SnmpSharpNet.SnmpV3Packet packet = response.Value;
        global::SnmpSharpNet.OctetString item1 = packet.USM.EngineId;
        int item2 = packet.USM.EngineBoots;
        int item3 = packet.USM.EngineTime;
        int item4 = packet.MaxMessageSize;
        Request request = Api.UnwrapRequest(good);
        if ((request is Request.V3Request))
        {
          Request.V3Request v3Request = (Request.V3Request)request;
          V3RequestData v3Data = v3Request.item;
          // Only the engine data is replaced; Data, ID, context and SecurityData are
          // carried over as they were. Non-version 3 requests pass through untouched.
          return ValidatedRequest.NewGood(Request.NewV3Request(new V3RequestData(v3Data.Data, v3Data.ID, v3Data.context, v3Data.SecurityData, FSharpOption<V3AgentEngineData>.Some(new V3AgentEngineData(item1, item2, item3, item4)))));
        }
        return good;
      }
    }

    [Serializable]
    internal class DiscoveryCollector : FSharpFunc<FSharpList<global::SnmpSharpNet.SnmpV3Packet>, FSharpAsync<FSharpList<ValidatedRequest>>>
    {
      public FSharpList<ValidatedRequest> validatedRequests;
      internal DiscoveryCollector (FSharpList<ValidatedRequest> validatedRequests)
      {
        this.validatedRequests = validatedRequests;
      }
      public override FSharpAsync<FSharpList<ValidatedRequest>> Invoke (FSharpList<global::SnmpSharpNet.SnmpV3Packet> _arg1)
      {
        // Pairs every original validated request, including Bad and version 2 ones that were never
        // sent, with the discovery reply whose scoped request ID matches its identity ID.
        FSharpList<Tuple<ValidatedRequest, FSharpOption<global::SnmpSharpNet.SnmpV3Packet>>> squishedList = Api.marryUp<ValidatedRequest, int, global::SnmpSharpNet.SnmpV3Packet>(validatedRequests, new Api.DiscoveryRequestKey(), _arg1, new Api.DiscoveryReplyKey(), FSharpList<Tuple<ValidatedRequest, FSharpOption<global::SnmpSharpNet.SnmpV3Packet>>>.Empty);
        // The output keeps the order of marryUp's result, with one validated request per pair.
        return ExtraTopLevelOperators.DefaultAsyncBuilder.Return<FSharpList<ValidatedRequest>>(SeqModule.ToList<ValidatedRequest>(SeqModule.Map<Tuple<ValidatedRequest, FSharpOption<global::SnmpSharpNet.SnmpV3Packet>>, ValidatedRequest>(new Api.DiscoveryEngineApplier(), squishedList)));
      }
    }

    [Serializable]
    internal class DiscoverV3Body : FSharpFunc<Unit, FSharpAsync<FSharpList<ValidatedRequest>>>
    {
      public global::System.Net.Sockets.UdpClient udp;
      public FSharpList<ValidatedRequest> validatedRequests;
      internal DiscoverV3Body (global::System.Net.Sockets.UdpClient udp, FSharpList<ValidatedRequest> validatedRequests)
      {
        this.udp = udp;
        this.validatedRequests = validatedRequests;
      }
      public override FSharpAsync<FSharpList<ValidatedRequest>> Invoke (Unit unitVar)
      {
        // Discovery works on the original validatedRequests. Its result is the whole list, each
        // item enriched where a reply arrived, and it feeds the get phase in NetworkResultsBody.
        FSharpList<Request> discoverable = ListModule.Map<ValidatedRequest, Request>(new Api.DiscoveryUnwrapper(), ListModule.Filter<ValidatedRequest>(new Api.DiscoveryFilter(), validatedRequests));
        // Bind runs the discovery send and hands the list of decoded discovery replies to
        // DiscoveryCollector.
        return ExtraTopLevelOperators.DefaultAsyncBuilder.Bind<FSharpList<global::SnmpSharpNet.SnmpV3Packet>, FSharpList<ValidatedRequest>>(Api.Send<global::SnmpSharpNet.SnmpV3Packet>(udp, discoverable, new Api.DiscoveryEncoder(), new Api.DiscoveryDecoder()), new Api.DiscoveryCollector(validatedRequests));
      }
    }

    /// <summary>
    /// Returns its input string unchanged.
    /// </summary>
    [Serializable]
    internal class TextIdentity : FSharpFunc<string, string>
    {
      public override string Invoke (string x)
      {
        return x;
      }
    }

    /// <summary>
    /// Attaches an optional evaluation result to each (request, reply) pair, producing the triples
    /// MonitorMapper consumes.
    /// </summary>
    [Serializable]
    internal class ResultEvaluator : FSharpFunc<Tuple<ValidatedRequest, FSharpOption<global::SnmpSharpNet.SnmpPacket>>, Tuple<ValidatedRequest, FSharpOption<global::SnmpSharpNet.SnmpPacket>, FSharpOption<Evaluation.EvaluationResult>>>
    {
      public override Tuple<ValidatedRequest, FSharpOption<global::SnmpSharpNet.SnmpPacket>, FSharpOption<Evaluation.EvaluationResult>> Invoke (Tuple<ValidatedRequest, FSharpOption<global::SnmpSharpNet.SnmpPacket>> i)
      {
        ValidatedRequest item1 = i.Item1;
        // ruleEnabled is computed for every pair, Bad ones included, before the Good check.
        bool enabled = Api.ruleEnabled<FSharpOption<global::SnmpSharpNet.SnmpPacket>>(i.Item1, i.Item2);
        FSharpOption<global::SnmpSharpNet.SnmpPacket> response = i.Item2;
        if ((item1 is ValidatedRequest.Good))
        {
          ValidatedRequest.Good goodRequest = (ValidatedRequest.Good)item1;
          // A rule is evaluated only when the request is Good, its rule is enabled and a reply
          // arrived. In every other case, such as an enabled Good request with no reply, the third
          // element is None.
          if (enabled && (response != null))
          {
            Request item1a = goodRequest.item;
            global::SnmpSharpNet.SnmpPacket item2 = response.Value;
            return Api.evaluateRule(i, item1a, item2, null);
          }
        }
        return new Tuple<ValidatedRequest, FSharpOption<global::SnmpSharpNet.SnmpPacket>, FSharpOption<Evaluation.EvaluationResult>>(i.Item1, i.Item2, null);
      }
    }

    /// <summary>
    /// Generic function value: Specialize&lt;a&gt; produces a ListCopier for whichever element type
    /// is asked for.
    /// </summary>
    [Serializable]
    internal class ListSpecializer : FSharpTypeFunc
    {
      public override object Specialize<a> ()
      {
        return new Api.ListCopier<a>(this);
      }
    }

    [Serializable]
    internal class ListCopier<a> : FSharpFunc<FSharpList<a>, List<a>>
    {
      public global::Snmp.Api.ListSpecializer owner;
      internal ListCopier (global::Snmp.Api.ListSpecializer owner)
      {
        this.owner = owner;
      }
      [global::System.Diagnostics.DebuggerNonUserCode()]
      public override List<a> Invoke (FSharpList<a> l)
      {
        // A List<T> built from the F# list keeps its element order, and an empty list gives an
        // empty List.
        return new List<a>(l);
      }
    }

    [Serializable]
    internal partial class MonitorMapper : FSharpFunc<Tuple<ValidatedRequest, FSharpOption<global::SnmpSharpNet.SnmpPacket>, FSharpOption<Evaluation.EvaluationResult>>, FSharpOption<global::AlveNix.Cag.Common.NetworkMonitoring.SnmpMonitorStruct>>
    {
      /// <summary>
      /// group and device are fixed for each mapper instance and apply to every evaluated triple it
      /// maps to an optional monitor record.
      /// </summary>
      public global::AlveNix.Cag.Common.NetworkMonitoring.SnmpGroupStruct group;
      public global::AlveNix.Cag.Common.NetworkMonitoring.SnmpDeviceStruct device;
      internal MonitorMapper (global::AlveNix.Cag.Common.NetworkMonitoring.SnmpGroupStruct group, global::AlveNix.Cag.Common.NetworkMonitoring.SnmpDeviceStruct device)
      {
        this.group = group;
        this.device = device;
      }
    }
  }
}
