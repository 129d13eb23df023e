/*
 * Sits between SNMP monitor requests and the network: it turns device settings into SNMPv3
 * credentials, checks parsed requests, builds SnmpSharpNet v3 packets and wraps UdpClient calls as
 * F# asyncs. Requests move through a two-track ValidatedRequest: Validate chains IP, OID, v3
 * security and call-filter checks with bind, so the first Bad result carries the request past
 * every later check unchanged. marryUp and filterSendMap pair and prune collections keyed by a
 * caller-supplied function. SendTo and RunSequentially build deferred asyncs that do nothing until
 * the caller runs them.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using AlveNix.Cag.Common;
using AlveNix.Cag.Common.NetworkMonitoring;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Control;
using SnmpSharpNet;

namespace Snmp
{
    public static partial class Api
    {
        public static FSharpAsync<int> AsyncSend(this UdpClient udp, byte[] bytes, IPEndPoint toEndPoint) {
            // FromBeginEnd passes bytes, bytes.Length and the endpoint to BeginSend together with
            // the callback and state it supplies, so the whole buffer is sent as one datagram; the
            // result is the byte count from EndSend, and the trailing null means no cancellation
            // action.
            return FSharpAsync.FromBeginEnd<byte[], int, IPEndPoint, int>(
                bytes,
                bytes.Length,
                toEndPoint,
                FSharpFunc<Tuple<byte[], int, IPEndPoint, AsyncCallback, object>, IAsyncResult>.FromConverter(
                    t => udp.BeginSend(t.Item1, t.Item2, t.Item3, t.Item4, t.Item5)),
                FSharpFunc<IAsyncResult, int>.FromConverter(udp.EndSend),
                null);
        }

        public static FSharpAsync<Tuple<byte[], IPEndPoint>> AsyncReceive(this UdpClient udp, IPEndPoint fromEndPoint) {
            // Delay makes each run of the returned async start with its own copy of fromEndPoint,
            // so one async can be run several times without runs overwriting each other's sender
            // address.
            return ExtraTopLevelOperators.DefaultAsyncBuilder.Delay(
                FSharpFunc<Unit, FSharpAsync<Tuple<byte[], IPEndPoint>>>.FromConverter(_ => {
                    // EndReceive takes the endpoint by ref and replaces it with the datagram's
                    // actual sender, so the tuple reports who sent the bytes rather than the
                    // address passed in.
                    var endPoint = fromEndPoint;
                    return FSharpAsync.FromBeginEnd(
                        FSharpFunc<Tuple<AsyncCallback, object>, IAsyncResult>.FromConverter(
                            t => udp.BeginReceive(t.Item1, t.Item2)),
                        FSharpFunc<IAsyncResult, Tuple<byte[], IPEndPoint>>.FromConverter(ar => {
                            var bytes = udp.EndReceive(ar, ref endPoint);
                            return Tuple.Create(bytes, endPoint);
                        }),
                        null);
                }));
        }

        /// <summary>
        /// Maps a null reference to None, which F# represents as null in C#, and any other value to
        /// Some; an empty string becomes Some "", and a value type always becomes Some.
        /// </summary>
        public static FSharpOption<T> stringOption <T> ( T s ) {
            if ( object.ReferenceEquals(s, null) ) {
                return null;
            } else {
                return FSharpOption<T>.Some(s);
            }
        }
        
        /// <summary>
        /// Picks the richest credential level the device settings support: user, password and a key
        /// that V3EncryptionKey.fromString accepts give Privacy; user and password give
        /// Authorization; a user alone gives Username. Every other mix becomes Unknown, holding
        /// whatever parts could be parsed.
        /// </summary>
        public static V3SecurityData createV3SecurityData(SnmpDeviceStruct s) {
            var u = stringOption(s.V3User);
            var p = stringOption(s.V3Password);
            var k = V3EncryptionKey.fromString(s.V3EncryptionKey);
            if ( u != null && p != null && k != null ) {
                return V3SecurityData.NewPrivacy (
                        V3Username.NewV3Username(s.V3User),
                        V3Password.NewV3Password(s.V3Password),
                        s.Authentication,
                        V3EncryptionKey.NewV3EncryptionKey(s.V3EncryptionKey),
                        s.Encryption
                    ); 
            }
            else if ( u != null && p != null ) {
                return V3SecurityData.NewAuthorization (
                        V3Username.NewV3Username(s.V3User),
                        V3Password.NewV3Password(s.V3Password),
                        s.Authentication
                    ); 
            }
            else if ( u != null && k == null ) {
                return V3SecurityData.NewUsername (
                        V3Username.NewV3Username(s.V3User)
                    );
            }
            else {
                // Each part passes through stringOption and its own fromString, so a null field,
                // or one fromString rejects, shows up as None here.
                return V3SecurityData.NewUnknown (
                        OptionModule.Bind ( FSharpFunc<string, FSharpOption<V3Username>>.FromConverter ( a => V3Username.fromString(a) ), stringOption(s.V3User) ),
                        OptionModule.Bind ( FSharpFunc<string, FSharpOption<V3Password>>.FromConverter ( a => V3Password.fromString(a) ), stringOption(s.V3Password) ),
                        OptionModule.Bind ( FSharpFunc<string, FSharpOption<V3EncryptionKey>>.FromConverter ( a => V3EncryptionKey.fromString(a) ), stringOption(s.V3EncryptionKey) )
                    );
            }
        }
        
        
        public static FSharpFunc<String, FSharpList<Request>> Deserialize { get {return Snmp.Encoding.device;} }
        
        /// <summary>
        /// Any request that is neither V2 nor V3 is read as V1, so V1, V2 and V3 are the only cases
        /// handled.
        /// </summary>
        public static IdInfo GetRequestIdentity(Request request) {
            if ( request.IsV2Request ) {
                Request.V2Request v2 = (Request.V2Request)request;
                return v2.item.ID;
            }
            else if ( request.IsV3Request ) {
                Request.V3Request v3 = (Request.V3Request)request;
                return v3.item.ID;
            }
            else {
                Request.V1Request v1 = (Request.V1Request)request;
                return v1.item.ID;
            }
        }
        
        public static FSharpOption<MonitorData> GetRequestData(Request request) {
            if ( request.IsV2Request ) {
                Request.V2Request v2 = (Request.V2Request)request;
                return v2.item.Data;
            }
            else if ( request.IsV3Request ) {
                Request.V3Request v3 = (Request.V3Request)request;
                return v3.item.Data;
            }
            else {
                Request.V1Request v1 = (Request.V1Request)request;
                return v1.item.Data;
            }
        }
        
        /// <summary>
        /// Bad and Good both keep the original request, so this returns the request whichever track
        /// it is on.
        /// </summary>
        public static Request GetRequest(ValidatedRequest validatedRequest) {
            if ( validatedRequest.IsBad ) {
                return ((ValidatedRequest.Bad)validatedRequest).item;
            }
            else {
                return ((ValidatedRequest.Good)validatedRequest).item;
            }
        }
        
        public static FSharpFunc<ValidatedRequest, FSharpOption<MonitorData>> GetValidatedRequestData { get {return Snmp.Encoding.getValidatedRequestData;} }
        
        /// <summary>
        /// Two-track composition: a Bad input is rewrapped as a new Bad holding the same request,
        /// and switchFunction is never called, so checks after the first failure are skipped; a
        /// Good input is unwrapped and handed to switchFunction.
        /// </summary>
        public static ValidatedRequest bind (
          FSharpFunc<Request, ValidatedRequest> switchFunction,
          ValidatedRequest twoTrackInput
        ) {
            if ( twoTrackInput.IsBad ) {
                ValidatedRequest.Bad bad = (ValidatedRequest.Bad)twoTrackInput;
                return ValidatedRequest.NewBad(bad.item);
            }
            else {
                ValidatedRequest.Good good = (ValidatedRequest.Good)twoTrackInput;
                return switchFunction.Invoke(good.item);
            }
        }
        
        public static ValidatedRequest ValidateIP(Request r) {
            var idIp = GetRequestIdentity(r);
            IPAddress ip = null;
            // Only the literal address form parsed by IPAddress.TryParse passes; a host name such
            // as "router.local" makes the request Bad.
            if ( IPAddress.TryParse(idIp.Target, out ip) ) {
                return ValidatedRequest.NewGood(r);
            } else {
                return ValidatedRequest.NewBad(r);
            }
        }
        
        /// <summary>
        /// A request with no monitor data, or with a null or empty Oid, is Bad.
        /// </summary>
        public static ValidatedRequest ValidateOID(Request r) {
            var mursd = GetRequestData(r);
            if ( mursd != null ) {
                // A non-null option here is Some, so Value is safe to read.
                Microsoft.FSharp.Core.FSharpOption<MonitorData> ursd = mursd; MonitorData urd = ursd.Value;
                if ( string.IsNullOrEmpty(urd.Oid) ) {
                    return ValidatedRequest.NewBad(r);
                } else {
                    return ValidatedRequest.NewGood(r);
                }
            } else {
                return ValidatedRequest.NewBad(r);
            }
        }
        
        public static ValidatedRequest ValidateV3SecurityData(Request r) {
            var aa = r;
            if ( aa.IsV3Request ) {
                Request.V3Request v3Request = (Request.V3Request)aa;
                V3RequestData v3d = v3Request.item;
                // Tags 0 to 2 are the Username, Authorization and Privacy cases, as the casts in
                // createV3Packet show; only tag 3 is rejected, and V1 and V2 requests always pass
                // this check.
                if ( v3d.SecurityData.Tag == 3 ) {
                    return ValidatedRequest.NewBad(r);
                } else {
                    return ValidatedRequest.NewGood(r);
                }
            }
            else {
                return ValidatedRequest.NewGood(r);
            }
        }
        
        public static FSharpFunc<Request, ValidatedRequest> Validate(ApiCallFilter apiCallFilter) {
            var validateIP = FSharpFunc<Request, ValidatedRequest>.FromConverter(ValidateIP);
            var validateOID = FSharpFunc<Request, ValidatedRequest>.FromConverter(ValidateOID);
            var validateV3 = FSharpFunc<Request, ValidatedRequest>.FromConverter(ValidateV3SecurityData);
            // The filter gets the request's monitor data option, which may be None, and its
            // boolean decides Good or Bad.
            var validateE = FSharpFunc<Request, ValidatedRequest>.FromConverter ( r => apiCallFilter.apply(GetRequestData(r)) ? ValidatedRequest.NewGood(r) : ValidatedRequest.NewBad(r) );

            // the call filter is the last check executed
            return FSharpFunc<Request, ValidatedRequest>.FromConverter (
                r => bind(validateE, bind(validateV3, bind(validateOID, validateIP.Invoke(r)))) );
        }
        
        /// <summary>
        /// Any request that is not V1 or V2 counts as V3.
        /// </summary>
        public static Boolean IsV3Request(Request request) {
            if ( request.IsV1Request || request.IsV2Request ) {
                return false;
            } else {
                return true;
            }
        }
        
        public static Boolean IsValid(ValidatedRequest validatedRequest) {
            if ( validatedRequest.IsBad ) {
                return false;
            } else {
                return true;
            }
        }
        
        public static Request UnwrapRequest(ValidatedRequest validatedRequest) {
            if ( validatedRequest.IsBad ) {
                return ((ValidatedRequest.Bad)validatedRequest).item;
            }
            else {
                return ((ValidatedRequest.Good)validatedRequest).item;
            }
        }
        
        /// <summary>
        /// For each item of seq1, searches seq2 for the first item whose f2 key equals the item's
        /// f1 key using F# structural equality, and pairs the item with Some match or None. seq2 is
        /// enumerated again for every item of seq1, so it must be re-enumerable.
        /// </summary>
        public static FSharpList<Tuple<a, FSharpOption<c>>> marryUp<a, b, c>(
          FSharpList<a> seq1,
          FSharpFunc<a, b> f1,
          IEnumerable<c> seq2,
          FSharpFunc<c, b> f2,
          FSharpList<Tuple<a, FSharpOption<c>>> res
        ) {
            // An empty F# list has a null TailOrNull, so the loop stops on the empty list at the
            // end of seq1.
            while ( seq1.TailOrNull != null ) {
                var tl = seq1;
                var tl2 = tl.TailOrNull;
                var v1 = tl.HeadOrDefault;
                var x = SeqModule.TryFind ( FSharpFunc<c, bool>.FromConverter ( v2 => LanguagePrimitives.HashCompare.GenericEqualityIntrinsic ( f1.Invoke ( v1 ), f2.Invoke ( v2 ) ) ), seq2 );
                if ( x == null ) {
                    // Each pair is consed onto the front of res, so the output is in reverse order
                    // of seq1, followed by whatever res held on entry: seq1 [a1; a2] with res []
                    // gives [(a2, ...); (a1, ...)].
                    res = FSharpList<Tuple<a, FSharpOption<c>>>.Cons ( new Tuple<a, FSharpOption<c>> ( v1, null ), res );
                } else {
                    var x2 = x; var found = x2.Value;
                    res = FSharpList<Tuple<a, FSharpOption<c>>>.Cons ( new Tuple<a, FSharpOption<c>> ( v1, FSharpOption<c>.Some ( found ) ), res );
                }
                seq1 = tl2;
            }
            return res;
        }
        
        public static FSharpFunc<FSharpList<Request>, FSharpList<Request>> AssignID { get {return Snmp.Encoding.assignID;} }

        /// <summary>
        /// Keeps only map entries whose key equals, by object.Equals, the first item of some Some
        /// tuple in l; None entries never match, so an l of only None values yields an empty map.
        /// </summary>
        public static FSharpMap<a, b> filterSendMap<a, b, c>(
          FSharpMap<a, b> m,
          FSharpList<FSharpOption<Tuple<a, c>>> l
        ) {
            return MapModule.Filter<a, b> (
                FSharpFunc<a, FSharpFunc<b, bool>>.FromConverter ( a2 => FSharpFunc<b, bool>.FromConverter ( b2 =>
                    ListModule.Exists ( FSharpFunc<FSharpOption<Tuple<a, c>>, bool>.FromConverter ( x => { if ( x != null ) { var xv = x.Value; return object.Equals( xv.Item1, a2 ); } else { return false; } } ), l ) ) ),
                m );
        }

        internal static FSharpAsync<Unit> SendTo (
          UdpClient udp,
          byte[] b,
          IPEndPoint e
        ) {
            // Delay defers starting the send until the async is run, and Ignore discards the sent
            // byte count.
            return ExtraTopLevelOperators.DefaultAsyncBuilder.Delay (
              FSharpFunc<Unit, FSharpAsync<Unit>>.FromConverter (
                _ => FSharpAsync.Ignore (udp.AsyncSend (b, e))));
        }

        internal static FSharpAsync<Unit> RunSequentially (
          IEnumerable<FSharpAsync<Unit>> f
        ) {
            // For awaits each async in turn, so each one finishes before the next starts; the
            // sequence itself is not enumerated until the returned async runs.
            return ExtraTopLevelOperators.DefaultAsyncBuilder.Delay (
              FSharpFunc<Unit, FSharpAsync<Unit>>.FromConverter (
                _ => ExtraTopLevelOperators.DefaultAsyncBuilder.For (
                  f, FSharpFunc<FSharpAsync<Unit>, FSharpAsync<Unit>>.FromConverter ( a => a ))));
        }

        /// <summary>
        /// Auth types not listed fall back to MD5.
        /// </summary>
        public static AuthenticationDigests mapAuthenticationType(SnmpAuth a) {
            switch (a) {
                case SnmpAuth.MD5:
                    return AuthenticationDigests.MD5;
                case SnmpAuth.SHA1:
                    return AuthenticationDigests.SHA1;
                case SnmpAuth.None:
                    return AuthenticationDigests.None;
                default:
                    return AuthenticationDigests.MD5;     
            }
        }

        /// <summary>
        /// Encryption types not listed fall back to DES.
        /// </summary>
        public static PrivacyProtocols mapEncyptionType(SnmpEnc a) {
            switch (a) {
                case SnmpEnc.DES:
                    return PrivacyProtocols.DES;
                case SnmpEnc.AES128:
                    return PrivacyProtocols.AES128;
                case SnmpEnc.AES192:
                    return PrivacyProtocols.AES192;
                case SnmpEnc.AES256:
                    return PrivacyProtocols.AES256;
                case SnmpEnc.TripleDES:
                    return PrivacyProtocols.TripleDES;
                case SnmpEnc.None:
                    return PrivacyProtocols.None;
                default:
                    return PrivacyProtocols.DES;  
            }
        }

        /// <summary>
        /// Usernames, passwords and keys are passed to SnmpSharpNet as UTF-8 bytes; security data
        /// with a tag other than 0 to 2 leaves the packet exactly as the constructor made it.
        /// </summary>
        public static SnmpV3Packet createV3Packet(V3RequestData v3RequestData) {
            SnmpV3Packet x = new SnmpV3Packet();
            V3SecurityData sd = v3RequestData.SecurityData;
            switch ( sd.Tag ) {
                case 0: {
                    V3SecurityData.Username sdu = (V3SecurityData.Username)sd;
                    V3Username un = sdu.item;
                    string ur = un.item;
                    x.NoAuthNoPriv(System.Text.Encoding.UTF8.GetBytes(ur));
                }
                    break;
                case 1: { 
                    V3SecurityData.Authorization sda = (V3SecurityData.Authorization)sd;
                    V3Username un = sda.item1;
                    SnmpAuth sa = sda.item3;
                    V3Password pw = sda.item2;
                    string ur = un.item;
                    string pwd = pw.item;
                    x.authNoPriv(System.Text.Encoding.UTF8.GetBytes(ur), System.Text.Encoding.UTF8.GetBytes(pwd), mapAuthenticationType(sa));
                }
                    break;
                case 2: {
                    V3SecurityData.Privacy sdp = (V3SecurityData.Privacy)sd;
                    V3Username un = sdp.item1;
                    SnmpEnc enc = sdp.item5;
                    V3EncryptionKey k = sdp.item4;
                    SnmpAuth sa = sdp.item3;
                    V3Password pw = sdp.item2;
                    string ur = un.item;
                    string pwd = pw.item;
                    string key = k.item;
                    // The key string goes to authPriv as the privacy secret, and the two mapping
                    // helpers convert this program's auth and encryption types to SnmpSharpNet's.
                    x.authPriv(System.Text.Encoding.UTF8.GetBytes(ur), System.Text.Encoding.UTF8.GetBytes(pwd), mapAuthenticationType(sa), System.Text.Encoding.UTF8.GetBytes(key), mapEncyptionType(enc));
                }
                    break;
                default:
                    break;
            }
            return x;
        }

        /// <summary>
        /// Returns the runtime type's full name, which can be more specific than the type argument,
        /// or the text "null" for a null reference.
        /// </summary>
        public static String safeToType <a> (a o) where a : class
        { if ( o != null ) {
            var s = o;
            return s.GetType().ToString();
          } else { return "null"; }
        }
    }
}
