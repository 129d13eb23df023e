/*
 * These function objects make up an asynchronous SNMP polling pipeline, covering discovery,
 * sending, rule evaluation and result assembly. DiscoverV3Delay sends a bare v3 discovery packet
 * for every good non-V2 request. It then pairs each decoded reply back to its request by id and
 * copies the reply's USM engine id, boots, time and max message size into V3 requests.
 * NetworkResultsDelay sends the filtered requests and hands the packets to a response collector.
 * RuleEvaluator attaches an optional evaluation result to each request/reply pair.
 * GroupStructBuilder, DeviceStructBuilder and MonitorStructMapper turn the grouped triples into
 * group, device and monitor structures.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Core.CompilerServices;
using SnmpSharpNet;
using AlveNix.Cag.Common;
using AlveNix.Cag.Common.NetworkMonitoring;

namespace Snmp
{
    public static partial class Api
    {
        internal sealed partial class NetworkResultsDelay : FSharpFunc<Unit, FSharpAsync<FSharpList<Tuple<Api.ValidatedRequest,FSharpOption<SnmpPacket>>>>>
        {
            [DebuggerNonUserCode]
            internal NetworkResultsDelay(UdpClient udp, FSharpList<Api.ValidatedRequest> validatedRequests)
            {
              this.udp = udp;
              this.validatedRequests = validatedRequests;
            }

            /// <summary>
            /// Delayed body of the send stage. The validated list is filtered, unwrapped to
            /// requests and filtered again. The same filtered list goes both to Send and to the
            /// decoder, so replies can be read against exactly the requests that went out. The
            /// collector, however, receives the full original validated list.
            /// </summary>
            public override FSharpAsync<FSharpList<Tuple<Api.ValidatedRequest,FSharpOption<SnmpPacket>>>> Invoke(Unit unitVar)
            {
              FSharpList<Api.Request> list = ListModule.Filter<Api.Request>(new Api.RequestFilter(), ListModule.Map<Api.ValidatedRequest, Api.Request>(new Api.RequestExtractor(), ListModule.Filter<Api.ValidatedRequest>(new Api.ValidatedRequestFilter(), this.validatedRequests)));
              return ExtraTopLevelOperators.DefaultAsyncBuilder.Bind<FSharpList<SnmpPacket>, FSharpList<Tuple<Api.ValidatedRequest, FSharpOption<SnmpPacket>>>>(Api.Send<SnmpPacket>(this.udp, list, new Api.PacketEncoder(), new Api.RequestListDecoder(list)), new Api.ResponseCollector(this.validatedRequests));
            }
        }
        /// <summary>
        /// True for a request whose identity's id equals id, the value the discovery encoder
        /// writes into both packet ids.
        /// </summary>
        [Serializable]
        internal sealed class MatchRequestIdPredicate : FSharpFunc<Api.Request,bool>
        {
            public int id;
            [DebuggerNonUserCode]
            internal MatchRequestIdPredicate(int id)
            {
              this.id = id;
            }

            public override bool Invoke(Api.Request i)
            {
              return Api.GetRequestIdentity(i).id == this.id;
            }
        }
        /// <summary>
        /// Turns a validated request back into its plain request so the discovery encoder can read
        /// its identity.
        /// </summary>
        [Serializable]
        internal sealed class RequestUnwrapper : FSharpFunc<Api.ValidatedRequest,Api.Request>
        {
            [DebuggerNonUserCode]
            internal RequestUnwrapper()
            {
            }

            public override Api.Request Invoke(Api.ValidatedRequest i)
            {
              return Api.UnwrapRequest(i);
            }
        }
        /// <summary>
        /// Chooses which requests get a v3 discovery packet.
        /// </summary>
        [Serializable]
        internal sealed class NonV2RequestFilter : FSharpFunc<Api.ValidatedRequest,bool>
        {
            [DebuggerNonUserCode]
            internal NonV2RequestFilter()
            {
            }

            public override bool Invoke(Api.ValidatedRequest i)
            {
              // Bad requests are never sent.
              if (i is Api.ValidatedRequest.Bad)
                return false;
              // Anything that is not Bad is cast to Good, so V1 and V3 requests pass and only V2
              // requests are excluded.
              return !(((Api.ValidatedRequest.Good) i).item is Api.Request.V2Request);
            }
        }
        /// <summary>
        /// Builds a bare v3 discovery packet for one request. Request id and message id both get
        /// the request's id. The decoder keys replies by message id and the matcher by scoped
        /// PDU request id, so both ids must carry it.
        /// </summary>
        [Serializable]
        internal sealed class DiscoveryRequestEncoder : FSharpFunc<Api.Request,byte[]>
        {
            [DebuggerNonUserCode]
            internal DiscoveryRequestEncoder()
            {
            }

            public override byte[] Invoke(Api.Request i)
            {
              SnmpV3Packet snmpV3Packet = SnmpV3Packet.DiscoveryRequest();
              snmpV3Packet.ScopedPdu.RequestId = Api.GetRequestIdentity(i).id;
              snmpV3Packet.MessageId = Api.GetRequestIdentity(i).id;
              return snmpV3Packet.encode();
            }
        }
        /// <summary>
        /// Turns reply bytes into a packet keyed by message id, which the encoder set to the
        /// request's id.
        /// </summary>
        [Serializable]
        internal sealed class DiscoveryResponseDecoder : FSharpFunc<byte[],FSharpOption<Tuple<int,SnmpV3Packet>>>
        {
            [DebuggerNonUserCode]
            internal DiscoveryResponseDecoder()
            {
            }

            public override FSharpOption<Tuple<int, SnmpV3Packet>> Invoke(byte[] i)
            {
              // A fresh discovery packet is the object the reply bytes are decoded into.
              SnmpV3Packet snmpV3Packet = SnmpV3Packet.DiscoveryRequest();
              int num = snmpV3Packet.decode(i, i.Length);
              // The result is always Some, so every received reply is passed on to matching.
              return FSharpOption<Tuple<int, SnmpV3Packet>>.Some(new Tuple<int, SnmpV3Packet>(snmpV3Packet.MessageId, snmpV3Packet));
            }
        }
        /// <summary>
        /// Key for marryUp on the request side. It is the same id the discovery encoder wrote
        /// into both packet ids.
        /// </summary>
        [Serializable]
        internal sealed class ValidatedRequestIdSelector : FSharpFunc<Api.ValidatedRequest,int>
        {
            [DebuggerNonUserCode]
            internal ValidatedRequestIdSelector()
            {
            }

            public override int Invoke(Api.ValidatedRequest i)
            {
              return Api.GetRequestIdentity(Api.UnwrapRequest(i)).id;
            }
        }
        /// <summary>
        /// Reads the scoped PDU request id, which the discovery encoder set to the request's id.
        /// </summary>
        [Serializable]
        internal sealed class PacketRequestIdSelector : FSharpFunc<SnmpV3Packet,int>
        {
            [DebuggerNonUserCode]
            internal PacketRequestIdSelector()
            {
            }

            public override int Invoke(SnmpV3Packet i)
            {
              return i.ScopedPdu.RequestId;
            }
        }
        /// <summary>
        /// Applies one discovery reply to its request, yielding the request to use for the real
        /// poll.
        /// </summary>
        [Serializable]
        internal sealed class EngineDataApplier : FSharpFunc<Tuple<Api.ValidatedRequest,FSharpOption<SnmpV3Packet>>,Api.ValidatedRequest>
        {
            [DebuggerNonUserCode]
            internal EngineDataApplier()
            {
            }

            public override Api.ValidatedRequest Invoke(Tuple<Api.ValidatedRequest, FSharpOption<SnmpV3Packet>> i)
            {
              FSharpOption<SnmpV3Packet> fsharpOption1 = i.Item2;
              // A request with no matched reply is returned as it was.
              if (fsharpOption1 == null)
                return i.Item1;

              SnmpV3Packet snmpV3Packet = fsharpOption1.Value;
              // These USM values come from the agent's discovery reply and are stored as the agent
              // engine data for later v3 messages.
              OctetString octetString = snmpV3Packet.USM.EngineId;
              int engineBoots = snmpV3Packet.USM.EngineBoots;
              int engineTime = snmpV3Packet.USM.EngineTime;
              int maxMessageSize = snmpV3Packet.MaxMessageSize;
              Api.Request request1 = Api.UnwrapRequest(i.Item1);
              // Requests that are not V3, such as a V1 request that did get a reply, come back
              // unchanged and the engine data is dropped.
              if (!(request1 is Api.Request.V3Request))
                  return i.Item1;

              Api.Request.V3Request v3Request = (Api.Request.V3Request) request1;
              Api.V3RequestData v3RequestData = v3Request.item;
              Api.V3AgentEngineData agentEngineData = new Api.V3AgentEngineData(octetString, engineBoots, engineTime, maxMessageSize);
              // Data, ID, context and SecurityData are carried over unchanged, and the rebuilt
              // request is always wrapped as Good.
              return Api.ValidatedRequest.NewGood(Api.Request.NewV3Request(new Api.V3RequestData(v3RequestData.Data, v3RequestData.ID, v3RequestData.context, v3RequestData.SecurityData, FSharpOption<Api.V3AgentEngineData>.Some(agentEngineData))));
            }
        }
        /// <summary>
        /// Continuation after the discovery send completes. It receives all decoded reply packets
        /// and the full validated list from DiscoverV3Delay.
        /// </summary>
        [Serializable]
        internal sealed class MatchV3Responses : FSharpFunc<FSharpList<SnmpV3Packet>,FSharpAsync<FSharpList<Api.ValidatedRequest>>>
        {
            public FSharpList<Api.ValidatedRequest> validatedRequests;

            [DebuggerNonUserCode]
            internal MatchV3Responses(FSharpList<Api.ValidatedRequest> validatedRequests)
            {
              this.validatedRequests = validatedRequests;
            }

            public override FSharpAsync<FSharpList<Api.ValidatedRequest>> Invoke(FSharpList<SnmpV3Packet> _arg1)
            {
              // Requests are keyed by their identity id and packets by scoped PDU request id.
              // Because the encoder writes the same id into both, a reply with id 7 lands on the
              // request whose identity id is 7. The accumulator starts empty.
              FSharpList<Tuple<Api.ValidatedRequest, FSharpOption<SnmpV3Packet>>> source = Api.marryUp<Api.ValidatedRequest, int, SnmpV3Packet>(this.validatedRequests, new Api.ValidatedRequestIdSelector(), _arg1, new Api.PacketRequestIdSelector(), FSharpList<Tuple<Api.ValidatedRequest, FSharpOption<SnmpV3Packet>>>.Empty);
              // Seq.map is lazy, so EngineDataApplier only runs when ToList below enumerates the
              // pairs.
              IEnumerable<Api.ValidatedRequest> enumerable = SeqModule.Map<Tuple<Api.ValidatedRequest, FSharpOption<SnmpV3Packet>>, Api.ValidatedRequest>(new Api.EngineDataApplier(), source);
              // The list is already complete, so Return wraps it without further waiting.
              return ExtraTopLevelOperators.DefaultAsyncBuilder.Return<FSharpList<Api.ValidatedRequest>>(SeqModule.ToList<Api.ValidatedRequest>(enumerable));
            }
        }
        /// <summary>
        /// Delayed entry of the discovery stage, so no packets go out until the async is started.
        /// </summary>
        [Serializable]
        internal sealed class DiscoverV3Delay : FSharpFunc<Unit,FSharpAsync<FSharpList<Api.ValidatedRequest>>>
        {
            public UdpClient udp;
            public FSharpList<Api.ValidatedRequest> validatedRequests;

            [DebuggerNonUserCode]
            internal DiscoverV3Delay(UdpClient udp, FSharpList<Api.ValidatedRequest> validatedRequests)
            {
              this.udp = udp;
              this.validatedRequests = validatedRequests;
            }

            public override FSharpAsync<FSharpList<Api.ValidatedRequest>> Invoke(Unit unitVar)
            {
              // Only good V1 and V3 requests are turned into discovery packets.
              FSharpList<Api.Request> list = ListModule.Map<Api.ValidatedRequest, Api.Request>(new Api.RequestUnwrapper(), ListModule.Filter<Api.ValidatedRequest>(new Api.NonV2RequestFilter(), this.validatedRequests));
              // The matcher gets the original list, not just the sent ones. Requests that were not
              // sent can only come back paired with no reply and therefore unchanged.
              return ExtraTopLevelOperators.DefaultAsyncBuilder.Bind<FSharpList<SnmpV3Packet>, FSharpList<Api.ValidatedRequest>>(Api.Send<SnmpV3Packet>(this.udp, list, new Api.DiscoveryRequestEncoder(), new Api.DiscoveryResponseDecoder()), new Api.MatchV3Responses(this.validatedRequests));
            }
        }
        /// <summary>
        /// Pairs each request and optional reply with an optional evaluation result.
        /// </summary>
        [Serializable]
        internal sealed class RuleEvaluator : FSharpFunc<Tuple<Api.ValidatedRequest,FSharpOption<SnmpPacket>>,Tuple<Api.ValidatedRequest,FSharpOption<SnmpPacket>,FSharpOption<Evaluation.EvaluationResult>>>
        {
            [DebuggerNonUserCode]
            internal RuleEvaluator()
            {
            }

            public override Tuple<Api.ValidatedRequest, FSharpOption<SnmpPacket>, FSharpOption<Evaluation.EvaluationResult>> Invoke(Tuple<Api.ValidatedRequest, FSharpOption<SnmpPacket>> i)
            {
              Api.ValidatedRequest validatedRequest = i.Item1;
              // ruleEnabled is computed for every pair, including Bad requests and pairs without a
              // reply, before the case checks below.
              bool flag = Api.ruleEnabled<FSharpOption<SnmpPacket>>(i.Item1, i.Item2);
              FSharpOption<SnmpPacket> fsharpOption = i.Item2;
              if (validatedRequest is Api.ValidatedRequest.Good)
              {
                Api.ValidatedRequest.Good good = (Api.ValidatedRequest.Good) validatedRequest;
                // Evaluation needs all three: a Good request, an enabled rule and a reply. Missing
                // any one falls through to the no-result triple.
                if (flag && fsharpOption != null)
                {
                  Api.Request request = good.item;
                  // The original pair is passed along with the unwrapped request and packet, so
                  // evaluateRule can build the triple itself.
                  return Api.evaluateRule(i, request, fsharpOption.Value, null);
                }
              }
              // Same request and reply, with no evaluation result.
              return new Tuple<Api.ValidatedRequest, FSharpOption<SnmpPacket>, FSharpOption<Evaluation.EvaluationResult>>(i.Item1, i.Item2, null);
            }
        }
        /// <summary>
        /// Identity on strings, usable wherever a string mapping function is required.
        /// </summary>
        [Serializable]
        internal sealed class StringIdentity : FSharpFunc<string,string>
        {
            [DebuggerNonUserCode]
            internal StringIdentity()
            {
            }

            public override string Invoke(string x)
            {
              return Operators.Identity<string>(x);
            }
        }
        /// <summary>
        /// Generic function value for converting F# lists to List&lt;T&gt;. Each Specialize call
        /// builds a converter for the requested element type.
        /// </summary>
        [Serializable]
        internal sealed class ListToListSpecializer : FSharpTypeFunc
        {
            [DebuggerNonUserCode]
            internal ListToListSpecializer()
            {
            }

            [DebuggerNonUserCode]
            public override object Specialize<a>()
            {
              // The converter keeps a reference back to this specializer.
              return new Api.ListConverter<a>(this);
            }
        }
        /// <summary>
        /// Copies an F# list into a new List&lt;a&gt;, keeping the element order.
        /// </summary>
        [Serializable]
        internal sealed class ListConverter<a> : FSharpFunc<FSharpList<a>,List<a>>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public Api.ListToListSpecializer Specializer;

            [DebuggerNonUserCode]
            internal ListConverter(Api.ListToListSpecializer b)
            {
              this.Specializer = b;
            }

            public override List<a> Invoke(FSharpList<a> l)
            {
              // The List constructor enumerates the F# list, so later changes to the new List do
              // not touch the source list.
              return new List<a>(l);
            }
        }
        /// <summary>
        /// Maps one result triple to an optional monitor struct. Along the way it writes request
        /// identity fields into the group and device objects shared across calls.
        /// </summary>
        [Serializable]
        internal sealed class MonitorStructMapper : FSharpFunc<Tuple<Api.ValidatedRequest,FSharpOption<SnmpPacket>,FSharpOption<Evaluation.EvaluationResult>>,FSharpOption<SnmpMonitorStruct>>
        {
            public SnmpGroupStruct group;
            public SnmpDeviceStruct device;

            [DebuggerNonUserCode]
            internal MonitorStructMapper(SnmpGroupStruct group, SnmpDeviceStruct device)
            {
              this.group = group;
              this.device = device;
            }

            public override FSharpOption<SnmpMonitorStruct> Invoke(Tuple<Api.ValidatedRequest, FSharpOption<SnmpPacket>, FSharpOption<Evaluation.EvaluationResult>> i)
            {
              // Every item overwrites the same group and device fields. After enumeration they
              // hold the values from the last item.
              Api.IdInfo requestIndentity = i.Item1.GetRequestIndentity();
              this.group.Name = requestIndentity.GroupName;
              this.device.Name = requestIndentity.DeviceName;
              this.device.IPAddress = requestIndentity.Target;
              this.device.SnmpVersion = requestIndentity.SnmpVersion;
              this.device.IsEnabled = requestIndentity.IsEnabled;
              SnmpDeviceStruct snmpDeviceStruct1 = this.device;
              FSharpOption<string> fsharpOption1 = requestIndentity.DeviceUID;
              string str1;
              // A missing DeviceUID becomes null.
              if (fsharpOption1 == null)
                str1 = null;
              else
                str1 = fsharpOption1.Value;
              snmpDeviceStruct1.DeviceUID = str1;
              SnmpDeviceStruct snmpDeviceStruct2 = this.device;
              FSharpOption<string> fsharpOption2 = requestIndentity.MonitorUID;
              string str2;
              // A missing MonitorUID becomes null.
              if (fsharpOption2 == null)
                str2 = null;
              else
                str2 = fsharpOption2.Value;
              snmpDeviceStruct2.MonitorUID = str2;
              this.device.SendsEmail = requestIndentity.SendsEmail;
              this.device.CreatesTicket = requestIndentity.CreatesTicket;
              this.device.Severity = requestIndentity.Severity;
              // The request's version decides which builder runs and whether a community string is
              // copied.
              Api.Request request1 = Api.GetRequest(i.Item1);
              Api.Request request2 = request1;
              if (request2 is Api.Request.V2Request)
              {
                Api.Request.V2Request v2Request = (Api.Request.V2Request) request1;
                Api.V2RequestData v2RequestData = v2Request.item;
                SnmpDeviceStruct snmpDeviceStruct = this.device;
                FSharpOption<string> fsharpOption = v2RequestData.Community;
                string str;
                // A missing V2 community string becomes null on the device.
                if (fsharpOption == null)
                  str = null;
                else
                  str = fsharpOption.Value;
                snmpDeviceStruct.Community = str;
                return Api.createMonitorStruct(v2RequestData.Data, i.Item2, i.Item3);
              }
              // Any request that is neither V2 nor V3 is cast to V1.
              if (!(request2 is Api.Request.V3Request))
              {
                Api.Request.V1Request v1Request = (Api.Request.V1Request) request1;
                Api.V1RequestData v1RequestData = v1Request.item;
                SnmpDeviceStruct snmpDeviceStruct = this.device;
                FSharpOption<string> fsharpOption = v1RequestData.Community;
                string str;
                if (fsharpOption == null)
                  str = null;
                else
                  str = fsharpOption.Value;
                snmpDeviceStruct.Community = str;
                return Api.createMonitorStruct(v1RequestData.Data, i.Item2, i.Item3);
              }
              else
                return Api.createV3MonitorStruct(this.device, i, request1, null);
            }
        }
        /// <summary>
        /// Identity on options. Passed to Seq.choose, it drops None and unwraps Some.
        /// </summary>
        [Serializable]
        internal sealed class OptionIdentity : FSharpFunc<FSharpOption<SnmpMonitorStruct>,FSharpOption<SnmpMonitorStruct>>
        {
            [DebuggerNonUserCode]
            internal OptionIdentity()
            {
            }

            public override FSharpOption<SnmpMonitorStruct> Invoke(FSharpOption<SnmpMonitorStruct> x)
            {
              return x;
            }
        }
        /// <summary>
        /// Builds one device from one key and its sequence of result triples.
        /// </summary>
        [Serializable]
        internal sealed class DeviceStructBuilder : FSharpFunc<Tuple<int,IEnumerable<Tuple<Api.ValidatedRequest,FSharpOption<SnmpPacket>,FSharpOption<Evaluation.EvaluationResult>>>>,SnmpDeviceStruct>
        {
            public FSharpTypeFunc toCSharpList;
            public SnmpGroupStruct group;

            [DebuggerNonUserCode]
            internal DeviceStructBuilder(FSharpTypeFunc toCSharpList, SnmpGroupStruct group)
            {
              this.toCSharpList = toCSharpList;
              this.group = group;
            }

            public override SnmpDeviceStruct Invoke(Tuple<int, IEnumerable<Tuple<Api.ValidatedRequest, FSharpOption<SnmpPacket>, FSharpOption<Evaluation.EvaluationResult>>>> d)
            {
              SnmpDeviceStruct snmpDeviceStruct = new SnmpDeviceStruct();
              // The mapper is handed the new device and the shared group. Because Seq.map is lazy,
              // its field writes happen only when the sequence is enumerated below.
              IEnumerable<FSharpOption<SnmpMonitorStruct>> enumerable = SeqModule.Map<Tuple<Api.ValidatedRequest, FSharpOption<SnmpPacket>, FSharpOption<Evaluation.EvaluationResult>>, FSharpOption<SnmpMonitorStruct>>(new Api.MonitorStructMapper(this.group, snmpDeviceStruct), d.Item2);
              SnmpDeviceStruct snmpDeviceStruct1 = snmpDeviceStruct;
              // Enumeration runs the mapper for every triple, which fills in the device's identity
              // fields, and keeps only the monitors that came back as Some. A device with no
              // triples keeps default identity fields and gets an empty Monitors list.
              FSharpList<SnmpMonitorStruct> source = SeqModule.ToList<SnmpMonitorStruct>(SeqModule.Choose<FSharpOption<SnmpMonitorStruct>, SnmpMonitorStruct>(new Api.OptionIdentity(), enumerable));
              snmpDeviceStruct1.Monitors = new List<SnmpMonitorStruct>(source);
              return snmpDeviceStruct;
            }
        }
        /// <summary>
        /// Builds one group from one key and its inner sequence of keyed device sequences.
        /// </summary>
        [Serializable]
        internal sealed class GroupStructBuilder : FSharpFunc<Tuple<int,IEnumerable<Tuple<int,IEnumerable<Tuple<Api.ValidatedRequest,FSharpOption<SnmpPacket>,FSharpOption<Evaluation.EvaluationResult>>>>>>,SnmpGroupStruct>
        {
            public FSharpTypeFunc toCSharpList;

            [DebuggerNonUserCode]
            internal GroupStructBuilder(FSharpTypeFunc toCSharpList)
            {
              this.toCSharpList = toCSharpList;
            }

            public override SnmpGroupStruct Invoke(Tuple<int, IEnumerable<Tuple<int, IEnumerable<Tuple<Api.ValidatedRequest, FSharpOption<SnmpPacket>, FSharpOption<Evaluation.EvaluationResult>>>>>> k)
            {
              SnmpGroupStruct snmpGroupStruct = new SnmpGroupStruct();
              IEnumerable<Tuple<int, IEnumerable<Tuple<Api.ValidatedRequest, FSharpOption<SnmpPacket>, FSharpOption<Evaluation.EvaluationResult>>>>> source1 = k.Item2;
              // Each device builder shares this new group. The group's Name is set by the monitor
              // mapper, so a group with no result triples keeps its default name.
              IEnumerable<SnmpDeviceStruct> enumerable = SeqModule.Map<Tuple<int, IEnumerable<Tuple<Api.ValidatedRequest, FSharpOption<SnmpPacket>, FSharpOption<Evaluation.EvaluationResult>>>>, SnmpDeviceStruct>(new Api.DeviceStructBuilder(this.toCSharpList, snmpGroupStruct), source1);
              SnmpGroupStruct snmpGroupStruct1 = snmpGroupStruct;
              // ToList forces every device builder, and through them every monitor mapper, before
              // Devices is assigned.
              FSharpList<SnmpDeviceStruct> source2 = SeqModule.ToList<SnmpDeviceStruct>(enumerable);
              snmpGroupStruct1.Devices = new List<SnmpDeviceStruct>(source2);
              return snmpGroupStruct;
            }
        }
    }
}
