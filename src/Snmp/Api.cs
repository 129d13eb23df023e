/*
 * Turns SNMP device settings and parsed requests into validated requests, SNMPv3 packets and
 * asynchronous UDP exchanges. Requests travel as a two-track ValidatedRequest: Validate chains
 * checks with bind so a request marked Bad skips every later check but is still carried along.
 * createV3SecurityData and createV3Packet map credentials onto the SnmpSharpNet packet's security
 * level, and decodeV3Response uses the same mapping to decode replies. The asynchronous members
 * each wrap a body object in a delayed F# async, so nothing is sent or received until the caller
 * starts the returned computation. Send takes the encoder and decoder as arguments, so one loop
 * serves any packet format.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using System.Dynamic;
using System.Text;
using System.Diagnostics;
using SnmpSharpNet;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Control;
using AlveNix.Cag.Common.NetworkMonitoring;

namespace Snmp{
    public static partial class Api{
        public static FSharpAsync<int> AsyncSend(UdpClient @this, byte[] bytes, IPEndPoint toEndPoint){
            // Adapts the BeginSend/EndSend pair into an F# async whose result is the byte count
            // from EndSend; the whole array is sent because bytes.Length is passed as the size.
            return FSharpAsync.FromBeginEnd<byte[], int, IPEndPoint, int>(bytes, bytes.Length, toEndPoint, FSharpFunc<Tuple<byte[], int, IPEndPoint, AsyncCallback, object>, IAsyncResult>.FromConverter(args => @this.BeginSend(args.Item1, args.Item2, args.Item3, args.Item4, args.Item5)), FSharpFunc<IAsyncResult, int>.FromConverter(result => @this.EndSend(result)), null);
        }
    
        public static FSharpAsync<Tuple<byte[], IPEndPoint>> AsyncReceive(UdpClient @this, IPEndPoint fromEndPoint){
            // Delay defers the receive body until the async runs, so each run of the returned
            // value performs a fresh receive on the same client.
            return ExtraTopLevelOperators.DefaultAsyncBuilder.Delay<Tuple<byte[], IPEndPoint>>(new Api.AsyncReceiveBody(@this, fromEndPoint));
        }
    
        public static FSharpOption<a>stringOption<a>(a s){
            // F# represents None as null, so a null reference gives None; a value type is boxed
            // for the check and therefore always gives Some.
            return object.ReferenceEquals(s, null) ? null : FSharpOption<a>.Some(s);
        }
    
        public static V3SecurityData createV3SecurityData(SnmpDeviceStruct s){
            FSharpOption<string> user = stringOption<string>(s.V3User);
            FSharpOption<string> password = stringOption<string>(s.V3Password);
            FSharpOption<V3EncryptionKey> enc = V3EncryptionKey.fromString(s.V3EncryptionKey);
            // Chooses the richest security level the fields allow: user, password and key give
            // Privacy; user and password without a key give Authorization; a user alone gives
            // Username. A user with a key but no password, or no user at all, gives Unknown, which
            // keeps whichever fields were present as options. Example: V3User "u" with both other
            // fields null yields Username("u"). The key counts as present only when
            // V3EncryptionKey.fromString returns Some.
            return (user != null) ? ((password != null) ? ((enc != null) ? V3SecurityData.NewPrivacy(V3Username.NewV3Username(s.V3User), V3Password.NewV3Password(s.V3Password), s.Authentication, V3EncryptionKey.NewV3EncryptionKey(s.V3EncryptionKey), s.Encryption) : V3SecurityData.NewAuthorization(V3Username.NewV3Username(s.V3User), V3Password.NewV3Password(s.V3Password), s.Authentication)) : ((enc == null) ? V3SecurityData.NewUsername(V3Username.NewV3Username(s.V3User)) : V3SecurityData.NewUnknown(OptionModule.Bind<string, V3Username>(new Api.ToV3Username(), stringOption<string>(s.V3User)), OptionModule.Bind<string, V3Password>(new Api.ToV3Password(), stringOption<string>(s.V3Password)), OptionModule.Bind<string, V3EncryptionKey>(new Api.ToV3EncryptionKey(), stringOption<string>(s.V3EncryptionKey))))) : V3SecurityData.NewUnknown(OptionModule.Bind<string, V3Username>(new Api.ToV3Username(), stringOption<string>(s.V3User)), OptionModule.Bind<string, V3Password>(new Api.ToV3Password(), stringOption<string>(s.V3Password)), OptionModule.Bind<string, V3EncryptionKey>(new Api.ToV3EncryptionKey(), stringOption<string>(s.V3EncryptionKey)));
        }
    
        public static FSharpFunc<string, FSharpList<Request>>Deserialize{
            get{
                // Hands back the shared parser function itself, so callers apply it to the request
                // text to get a list of requests.
                return Utilities.RequestHandlers.ParseRequests;
            }
        }
    
        public static IdInfo GetRequestIdentity(Request _arg1){
            Request match = _arg1;
            // Anything that is neither a V3Request nor a V2Request is cast to V1Request, so a
            // fourth case would throw InvalidCastException here.
            return (match is Request.V3Request) ? ((Request.V3Request)_arg1).Item.ID : ((match is Request.V2Request) ? ((Request.V2Request)_arg1).Item.ID : ((Request.V1Request)_arg1).Item.ID);
        }
    
        public static FSharpOption<MonitorData> GetRequestData(Request _arg1){
            Request match = _arg1;
            // Uses the same three-way match as GetRequestIdentity; Data is an option, so a request
            // may carry no monitor data.
            return (match is Request.V3Request) ? ((Request.V3Request)_arg1).Item.Data : ((match is Request.V2Request) ? ((Request.V2Request)_arg1).Item.Data : ((Request.V1Request)_arg1).Item.Data);
        }
    
        public static Request GetRequest(ValidatedRequest _arg1){
            // Both tracks carry the request, so the original is recovered whatever the verdict.
            return (_arg1 is ValidatedRequest.Bad) ? ((ValidatedRequest.Bad)_arg1).Item : ((ValidatedRequest.Good)_arg1).Item;
        }
    
        public static FSharpFunc<ValidatedRequest, FSharpOption<MonitorData>>GetValidatedRequestData{
            get{
                return Utilities.RequestHandlers.MonitorExtractor;
            }
        }
    
        /// <summary>
        /// Railway-style bind: a Bad input is returned as a new Bad holding the same request
        /// without calling switchFunction, and a Good input is unwrapped and passed to the next
        /// check. This is what makes the first failing check final.
        /// </summary>
        public static ValidatedRequest bind(FSharpFunc<Request, ValidatedRequest> switchFunction, ValidatedRequest twoTrackInput){
            if (twoTrackInput is ValidatedRequest.Bad){
                ValidatedRequest.Bad msg = (ValidatedRequest.Bad)twoTrackInput;
                return ValidatedRequest.NewBad(msg.Item);
            }
            else{
                ValidatedRequest.Good msg = (ValidatedRequest.Good)twoTrackInput;
                return switchFunction.Invoke(msg.Item);
            }
        }
    
        public static ValidatedRequest ValidateIP(Request r){
            IdInfo info = GetRequestIdentity(r);
            IPAddress output;
            // IPAddress.TryParse accepts only literal addresses, so a host name in Target makes
            // the request Bad.
            return IPAddress.TryParse(info.Target, out output) ? ValidatedRequest.NewGood(r) : ValidatedRequest.NewBad(r);
        }
    
        public static ValidatedRequest ValidateOID(Request r){
            FSharpOption<MonitorData> data = GetRequestData(r);
            // Bad when the request has no data or when its Oid is null or empty; Good only when an
            // OID is present.
            return (data != null) ? (string.IsNullOrEmpty(data.Value.Oid) ? ValidatedRequest.NewBad(r) : ValidatedRequest.NewGood(r)) : ValidatedRequest.NewBad(r);
        }
    
        public static ValidatedRequest ValidateV3SecurityData(Request r){
            // Only V3 requests are inspected; V2 and V1 requests always pass. A V3 request whose
            // security data has tag 3 is rejected, and createV3Packet builds security only for
            // tags 0 to 2.
            return (r is Request.V3Request) ? ((((Request.V3Request)r).Item.SecurityData.Tag == 3) ? ValidatedRequest.NewBad(r) : ValidatedRequest.NewGood(r)) : ValidatedRequest.NewGood(r);
        }
    
        public static FSharpFunc<Request, ValidatedRequest>Validate(ApiCallFilter apiCallFilter){
            // Builds the pipeline one stage at a time: each check is wrapped by bind, then chained
            // after the pipeline so far. The apiCallFilter stage comes last, so requests already
            // marked Bad never reach it.
            FSharpFunc<Request, ValidatedRequest> check = new Api.ValidateFirstCheck();
            FSharpFunc<ValidatedRequest, ValidatedRequest> bound = new Api.ValidateBindFirst(check);
            FSharpFunc<Request, ValidatedRequest> pipeline = new Api.ValidateLiftFirst(bound);
            check = new Api.ValidateSecondCheck();
            bound = new Api.ValidateBindSecond(check);
            pipeline = new Api.ValidateThenSecond(pipeline, bound);
            check = new Api.ValidateThirdCheck();
            bound = new Api.ValidateBindThird(check);
            pipeline = new Api.ValidateThenThird(pipeline, bound);
            check = new Api.ValidateFilterCheck(apiCallFilter);
            bound = new Api.ValidateBindFilter(check);
            return new Api.ValidateThenFilter(pipeline, bound);
        }
    
        /// <summary>
        /// Returns true only for a V3Request.
        /// </summary>
        public static bool IsV3Request(Request _arg1){
            return _arg1 is Request.V3Request;
        }
    
        public static bool IsValid(ValidatedRequest _arg1){
            // Anything other than Bad, meaning Good, counts as valid.
            return !(_arg1 is ValidatedRequest.Bad);
        }
    
        public static Request UnwrapRequest(ValidatedRequest _arg1){
            // Same unwrapping as GetRequest; both tracks yield the underlying request.
            return (_arg1 is ValidatedRequest.Bad) ? ((ValidatedRequest.Bad)_arg1).Item : ((ValidatedRequest.Good)_arg1).Item;
        }
    
        /// <summary>
        /// Pairs each element of seq1 with the first element of seq2 accepted by the match built
        /// from f1, f2 and that element, or with None when nothing matches. The while loop stands
        /// in for tail recursion, so long lists do not grow the stack. Each element rescans seq2
        /// from the start.
        /// </summary>
        public static FSharpList<Tuple<a, FSharpOption<c>>>marryUp<a, b, c>(FSharpList<a> seq1, FSharpFunc<a, b> f1, IEnumerable<c> seq2, FSharpFunc<c, b> f2, FSharpList<Tuple<a, FSharpOption<c>>> res){
            while (true){
                if (!seq1.IsEmpty){
                    FSharpList<a> list = seq1;
                    FSharpList<a> t = list.Tail;
                    a x = list.Head;
                    FSharpOption<c> y = SeqModule.TryFind<c>(new Api.MarryUpMatch<c, a, b>(f1, f2, x), seq2);
                    if (y == null){
                        seq1 = t;
                        res = FSharpList<Tuple<a, FSharpOption<c>>>.Cons(new Tuple<a, FSharpOption<c>>(x, null), res);
                    }
                    else{
                        FSharpOption<c> q = y;
                        c v = q.Value;
                        seq1 = t;
                        // Results are consed onto res, so the output is in reverse order of seq1:
                        // with res empty, seq1 [a; b] gives [(b, …); (a, …)].
                        res = FSharpList<Tuple<a, FSharpOption<c>>>.Cons(new Tuple<a, FSharpOption<c>>(x, FSharpOption<c>.Some(v)), res);
                    }
                }
                else{
                    // seq1 is exhausted, so the accumulated pairs are returned in their reversed
                    // order.
                    return res;
                }
            }
        }
    
        public static FSharpFunc<FSharpList<Request>, FSharpList<Request>>AssignID{
            get{
                // Exposes the shared mapper that takes the whole request list and returns the list
                // with identities assigned.
                return Utilities.RequestHandlers.RequestMapper;
            }
        }
    
        public static FSharpMap<a, b>filterSendMap<a, b, c>(FSharpMap<a, b> m, FSharpList<FSharpOption<Tuple<a, c>>> l){
            // Keeps only the map entries that the predicate built from l accepts; m itself is
            // immutable, so a new map is returned.
            return MapModule.Filter<a, b>(new Api.FilterSendMapKeep<a, b, c>(l), m);
        }
    
        internal static FSharpAsync<Unit> sendLoop(UdpClient udp, IPEndPoint endpoint, FSharpMailboxProcessor<CollectorMsg> collector, int count, int n){
            // Delayed sending loop; count and n are handed to the body together with the collector
            // mailbox that the loop reports to.
            return ExtraTopLevelOperators.DefaultAsyncBuilder.Delay<Unit>(new Api.SendLoopBody(udp, endpoint, collector, count, n));
        }
    
        internal static FSharpAsync<FSharpList<a>> collectLoop<a>(FSharpFunc<byte[], FSharpOption<Tuple<int, a>>> dec, FSharpMailboxProcessor<CollectorMsg> collector, Stopwatch timer, FSharpMap<int, FSharpAsync<Unit>> m, FSharpList<a> xr){
            // Delayed collecting loop: dec turns raw bytes into an optional (id, value) pair, m
            // maps ids to async actions, and xr accumulates results, timed by the stopwatch.
            return ExtraTopLevelOperators.DefaultAsyncBuilder.Delay<FSharpList<a>>(new Api.CollectLoopBody<a>(dec, collector, timer, m, xr));
        }
    
        internal static FSharpAsync<Unit> runAll(IEnumerable<FSharpAsync<Unit>> f){
            // Wraps the sequence of asyncs in one delayed computation, so none of them starts
            // before the result is run.
            return ExtraTopLevelOperators.DefaultAsyncBuilder.Delay<Unit>(new Api.RunAllBody(f));
        }
    
        internal static FSharpAsync<Unit> sendPacket(UdpClient udp, byte[] bytes, IPEndPoint endpoint){
            // Delayed single-datagram send; the byte count from AsyncSend is not part of the
            // result type.
            return ExtraTopLevelOperators.DefaultAsyncBuilder.Delay<Unit>(new Api.SendPacketBody(udp, bytes, endpoint));
        }
    
        internal static FSharpAsync<Unit> startSending(UdpClient udp, IPEndPoint endpoint, FSharpMailboxProcessor<CollectorMsg> collector, int count){
            // Delayed start of sending for count items through the given endpoint and collector.
            return ExtraTopLevelOperators.DefaultAsyncBuilder.Delay<Unit>(new Api.StartSendingBody(udp, endpoint, collector, count));
        }
    
        internal static FSharpAsync<Unit> postReceived(FSharpMailboxProcessor<CollectorMsg> inbox, FSharpList<byte[]> n){
            // Delayed posting of received datagrams to the collector mailbox.
            return ExtraTopLevelOperators.DefaultAsyncBuilder.Delay<Unit>(new Api.PostReceivedBody(inbox, n));
        }
    
        public static FSharpAsync<FSharpList<a>> Send<a>(UdpClient udp, FSharpList<Request> requests, FSharpFunc<Request, byte[]> enc, FSharpFunc<byte[], FSharpOption<Tuple<int, a>>> dec){
            // Encodes requests with enc and decodes replies with dec. A decoder returns None for a
            // reply it cannot use, and otherwise returns the reply's id with its decoded value.
            return ExtraTopLevelOperators.DefaultAsyncBuilder.Delay<FSharpList<a>>(new Api.SendBody<a>(udp, requests, enc, dec));
        }
    
        /// <summary>
        /// Any unlisted SnmpAuth gets None.
        /// </summary>
        public static AuthenticationDigests mapAuthenticationType(SnmpAuth a){
            if (a == SnmpAuth.None){
                return AuthenticationDigests.None;
            }
            else if (a == SnmpAuth.MD5){
                return AuthenticationDigests.MD5;
            }
            else if (a == SnmpAuth.SHA){
                return AuthenticationDigests.SHA1;
            }
            else if (a == SnmpAuth.SHA256){
                return AuthenticationDigests.SHA256;
            }
            else if (a == SnmpAuth.SHA128){
                return AuthenticationDigests.SHA384;
            }
            else if (a == SnmpAuth.SHA192){
                return AuthenticationDigests.SHA512;
            }
            else {
                return AuthenticationDigests.None;
            }
        }
    
        /// <summary>
        /// Any unlisted SnmpEnc gets None.
        /// </summary>
        public static PrivacyProtocols mapEncyptionType(SnmpEnc a){
            if (a == SnmpEnc.None){
                return PrivacyProtocols.None;
            }
            else if (a == SnmpEnc.DES){
                return PrivacyProtocols.DES;
            }
            else if (a == SnmpEnc.TripleDES){
                return PrivacyProtocols.TripleDES;
            }
            else if (a == SnmpEnc.AES128){
                return PrivacyProtocols.AES128;
            }
            else if (a == SnmpEnc.AES192){
                return PrivacyProtocols.AES192;
            }
            else if (a == SnmpEnc.AES256){
                return PrivacyProtocols.AES256;
            }
            else {
                return PrivacyProtocols.None;
            }
        }
    
        public static SnmpV3Packet createV3Packet(V3RequestData v3RequestData){
            // The packet starts with default security; only tags 0, 1 and 2 set a level, and user
            // names, passwords and keys are always passed as UTF-8 bytes.
            SnmpV3Packet packet = new SnmpV3Packet();
            V3SecurityData match = v3RequestData.SecurityData;
            if (match.Tag == 0){
                V3SecurityData.Username msg = (V3SecurityData.Username)match;
                V3Username msg_0 = msg.Item;
                string item = msg_0.Item;
                packet.NoAuthNoPriv(Encoding.UTF8.GetBytes(item));
            }
            else if (match.Tag == 1){
                V3SecurityData.Authorization msg = (V3SecurityData.Authorization)match;
                V3Username username = msg.Item1;
                SnmpAuth auth = msg.Item3;
                V3Password password = msg.Item2;
                string item = username.Item;
                string item_0 = password.Item;
                packet.authNoPriv(Encoding.UTF8.GetBytes(item), Encoding.UTF8.GetBytes(item_0), Api.mapAuthenticationType(auth));
            }
            else if (match.Tag == 2){
                V3SecurityData.Privacy msg = (V3SecurityData.Privacy)match;
                V3Username username = msg.Item1;
                SnmpEnc enc = msg.Item5;
                V3EncryptionKey privacy = msg.Item4;
                SnmpAuth auth = msg.Item3;
                V3Password password = msg.Item2;
                string item = username.Item;
                string item_0 = password.Item;
                string item_1 = privacy.Item;
                packet.authPriv(Encoding.UTF8.GetBytes(item), Encoding.UTF8.GetBytes(item_0), Api.mapAuthenticationType(auth), Encoding.UTF8.GetBytes(item_1), mapEncyptionType(enc));
            }
            // For any other tag the packet is returned without a security level being set.
            return packet;
        }
    
        internal static FSharpOption<Tuple<int, SnmpPacket>>decodeV3Response(FSharpList<Request> valid, byte[] i, Unit unitVar){
            // The probe reads only the USM header, which is enough to get MessageId before any
            // keys are known.
            SnmpV3Packet probe = new SnmpV3Packet();
            probe.GetUSM(i, i.Length);
            // The reply is tied to the request carrying the same message id; an unknown id yields
            // None.
            FSharpOption<Request> result = ListModule.TryFind<Request>(new Api.MatchRequestIdPredicate(probe.MessageId), valid);
            if (result == null){
                return null;
            }
            else{
                Request found = result.Value;
                if (found is Request.V3Request){
                    Request.V3Request msg = (Request.V3Request)found;
                    V3RequestData v3Request = msg.Item;
                    SnmpV3Packet packet = createV3Packet(v3Request);
                    // Timing must be Some at this point, and it is read outside the try. The
                    // engine boots, time, maximum size and engine id are copied from it so decode
                    // can check and decrypt the reply with the request's own credentials.
                    packet.SetEngineTime(v3Request.Timing.Value.EngineBoots, v3Request.Timing.Value.EngineTime);
                    packet.MaxMessageSize = v3Request.Timing.Value.MaxMessageSize;
                    packet.USM.EngineId.Set(v3Request.Timing.Value.EngineId.ToArray());
                    // The context engine id is set to the same engine id just stored in the USM.
                    packet.ScopedPdu.ContextEngineId.Set(packet.USM.EngineId.ToArray());
                    try{
                        packet.decode(i, i.Length);
                        return FSharpOption<Tuple<int, SnmpPacket>>.Some(new Tuple<int, SnmpPacket>(packet.MessageId, packet));
                    }
                    catch(Exception){
                        return null;
                    }
                }
                else{
                    // A matching id on a non-V3 request yields None, because this decoder handles
                    // only V3 replies.
                    return null;
                }
            }
        }
    
        public static FSharpAsync<FSharpList<Tuple<ValidatedRequest, FSharpOption<SnmpPacket>>>>NetworkResults(UdpClient udp, FSharpList<ValidatedRequest> validatedRequests){
            // Delayed computation pairing each validated request with its reply packet, or None
            // when it has none.
            return ExtraTopLevelOperators.DefaultAsyncBuilder.Delay<FSharpList<Tuple<ValidatedRequest, FSharpOption<SnmpPacket>>>>(new Api.NetworkResultsBody(udp, validatedRequests));
        }
    
        public static FSharpAsync<FSharpList<ValidatedRequest>>DiscoverV3(UdpClient udp, FSharpList<ValidatedRequest> validatedRequests){
            // Delayed V3 discovery step that returns a list of validated requests.
            return ExtraTopLevelOperators.DefaultAsyncBuilder.Delay<FSharpList<ValidatedRequest>>(new Api.DiscoverV3Body(udp, validatedRequests));
        }
    
        public static string safeToType<a>(a o) where a : class{
            // Returns the literal text "null" rather than throwing when o is null.
            return (o != null) ? o.GetType().ToString() : "null";
        }
    }
}
