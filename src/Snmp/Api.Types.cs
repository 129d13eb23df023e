/*
 * Defines the values the pipeline passes around as closed case hierarchies: a Request is one of
 * three SNMP versions, a ValidatedRequest wraps it as Good or Bad, V3SecurityData holds one of
 * four security levels and CollectorMsg carries the collector mailbox's two messages. Each
 * hierarchy keeps its constructors internal and offers New factories, Is tests and a numeric Tag
 * that other code switches on. The record classes are immutable: IdInfo locates a monitor in the
 * configuration, MonitorData holds its OID and rule, and the per-version request data bundle these
 * with the credentials.
 */
using System;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Control;
using SnmpSharpNet;
using AlveNix.Cag.Common.NetworkMonitoring;

namespace Snmp
{
  public static partial class Api
  {
    /// <summary>
    /// Closed union of one request per SNMP version; the internal constructor means only the three
    /// nested cases exist, so code that has ruled out two of them may cast to the third.
    /// </summary>
    [Serializable]
    public abstract class Request
    {
      internal Request() { }
      /// <summary>
      /// Tag is 0 for V1, 1 for V2 and 2 for V3.
      /// </summary>
      public int Tag => this is V1Request ? 0 : this is V2Request ? 1 : 2;
      public bool IsV1Request => this is V1Request;
      public bool IsV2Request => this is V2Request;
      public bool IsV3Request => this is V3Request;
      public static Request NewV1Request(V1RequestData item) => new V1Request(item);
      public static Request NewV2Request(V2RequestData item) => new V2Request(item);
      public static Request NewV3Request(V3RequestData item) => new V3Request(item);

      [Serializable]
      public sealed class V1Request : Request
      {
        internal readonly V1RequestData item;
        internal V1Request(V1RequestData item) { this.item = item; }
        public V1RequestData Item => item;
      }

      [Serializable]
      public sealed class V2Request : Request
      {
        internal readonly V2RequestData item;
        internal V2Request(V2RequestData item) { this.item = item; }
        public V2RequestData Item => item;
      }

      [Serializable]
      public sealed class V3Request : Request
      {
        internal readonly V3RequestData item;
        internal V3Request(V3RequestData item) { this.item = item; }
        public V3RequestData Item => item;
      }
    }

    /// <summary>
    /// A request after validation; Good and Bad both keep the full request, so a rejected one can
    /// still be mapped to output.
    /// </summary>
    [Serializable]
    public abstract class ValidatedRequest
    {
      internal ValidatedRequest() { }
      /// <summary>
      /// Tag is 0 for Good and 1 for Bad.
      /// </summary>
      public int Tag => this is Bad ? 1 : 0;
      public bool IsGood => this is Good;
      public bool IsBad => this is Bad;
      public static ValidatedRequest NewGood(Request item) => new Good(item);
      public static ValidatedRequest NewBad(Request item) => new Bad(item);

      [Serializable]
      public sealed class Good : ValidatedRequest
      {
        internal readonly Request item;
        internal Good(Request item) { this.item = item; }
        public Request Item => item;
      }

      [Serializable]
      public sealed class Bad : ValidatedRequest
      {
        internal readonly Request item;
        internal Bad(Request item) { this.item = item; }
        public Request Item => item;
      }
    }

    /// <summary>
    /// Where a monitor sits in the configuration and how to reach it: GroupIndex and DeviceIndex
    /// are positions in the JSON arrays, Target is the address the request is sent to, and id is
    /// the key that ties a decoded reply to its pending request.
    /// </summary>
    [Serializable]
    public sealed class IdInfo
    {
      public IdInfo(int id, int groupIndex, int deviceIndex, string groupName, string deviceName, bool isEnabled, string target, int snmpVersion, FSharpOption<string> deviceUID, FSharpOption<string> monitorUID, bool sendsEmail, bool createsTicket, int severity)
      {
        this.id = id; GroupIndex = groupIndex; DeviceIndex = deviceIndex; GroupName = groupName; DeviceName = deviceName; IsEnabled = isEnabled; Target = target;
        SnmpVersion = snmpVersion; DeviceUID = deviceUID; MonitorUID = monitorUID; SendsEmail = sendsEmail; CreatesTicket = createsTicket; Severity = severity;
      }
      /// <summary>
      /// RequestParser sets 0 here and RequestTransformer sets the list position.
      /// </summary>
      public int id { get; }
      public int GroupIndex { get; }
      public int DeviceIndex { get; }
      public string GroupName { get; }
      public string DeviceName { get; }
      public bool IsEnabled { get; }
      public string Target { get; }
      public int SnmpVersion { get; }
      public FSharpOption<string> DeviceUID { get; }
      public FSharpOption<string> MonitorUID { get; }
      public bool SendsEmail { get; }
      public bool CreatesTicket { get; }
      public int Severity { get; }
    }

    /// <summary>
    /// The OID to query and the rule applied to the value it returns.
    /// </summary>
    [Serializable]
    public sealed class MonitorData
    {
      public MonitorData(string oid, Rule rule) { Oid = oid; Rule = rule; }
      public string Oid { get; }
      public Rule Rule { get; }
    }

    /// <summary>
    /// Community is optional; createV1Packet sets it only when Some, and V2RequestData below works
    /// the same way for createV2Packet.
    /// </summary>
    [Serializable]
    public sealed class V1RequestData
    {
      public V1RequestData(IdInfo id, FSharpOption<MonitorData> data, FSharpOption<string> community) { ID = id; Data = data; Community = community; }
      public IdInfo ID { get; }
      public FSharpOption<MonitorData> Data { get; }
      public FSharpOption<string> Community { get; }
    }

    [Serializable]
    public sealed class V2RequestData
    {
      public V2RequestData(IdInfo id, FSharpOption<MonitorData> data, FSharpOption<string> community) { ID = id; Data = data; Community = community; }
      public IdInfo ID { get; }
      public FSharpOption<MonitorData> Data { get; }
      public FSharpOption<string> Community { get; }
    }

    [Serializable]
    public sealed class V3RequestData
    {
      /// <summary>
      /// Unlike V1 and V2, the MonitorData comes before the IdInfo here, so positional calls must
      /// keep this order.
      /// </summary>
      public V3RequestData(FSharpOption<MonitorData> data, IdInfo id, FSharpOption<string> context, V3SecurityData securityData, FSharpOption<V3AgentEngineData> timing)
      {
        Data = data; ID = id; this.context = context; SecurityData = securityData; Timing = timing;
      }
      public FSharpOption<MonitorData> Data { get; }
      public IdInfo ID { get; }
      public FSharpOption<string> context { get; }
      public V3SecurityData SecurityData { get; }
      /// <summary>
      /// Engine data of the agent; RequestParser leaves it None.
      /// </summary>
      public FSharpOption<V3AgentEngineData> Timing { get; }
    }

    [Serializable]
    public sealed class V3AgentEngineData
    {
      /// <summary>
      /// Engine id, boot count, engine time and maximum message size of a V3 agent.
      /// </summary>
      public V3AgentEngineData(OctetString engineId, int engineBoots, int engineTime, int maxMessageSize)
      {
        EngineId = engineId; EngineBoots = engineBoots; EngineTime = engineTime; MaxMessageSize = maxMessageSize;
      }
      public OctetString EngineId { get; }
      public int EngineBoots { get; }
      public int EngineTime { get; }
      public int MaxMessageSize { get; }
    }

    /// <summary>
    /// Security level of a V3 request: Username, Authorization and Privacy carry required parts,
    /// each adding to the one before, while Unknown carries an optional user, password and key.
    /// </summary>
    [Serializable]
    public abstract class V3SecurityData
    {
      internal V3SecurityData() { }
      /// <summary>
      /// Tag is 0 for Username, 1 for Authorization, 2 for Privacy and 3 for Unknown;
      /// createV3MonitorStruct switches on these numbers.
      /// </summary>
      public int Tag => this is Username ? 0 : this is Authorization ? 1 : this is Privacy ? 2 : 3;
      public bool IsUsername => this is Username;
      public bool IsAuthorization => this is Authorization;
      public bool IsPrivacy => this is Privacy;
      public bool IsUnknown => this is Unknown;
      public static V3SecurityData NewUsername(V3Username item) => new Username(item);
      public static V3SecurityData NewAuthorization(V3Username item1, V3Password item2, SnmpAuth item3) => new Authorization(item1, item2, item3);
      public static V3SecurityData NewPrivacy(V3Username item1, V3Password item2, SnmpAuth item3, V3EncryptionKey item4, SnmpEnc item5) => new Privacy(item1, item2, item3, item4, item5);
      public static V3SecurityData NewUnknown(FSharpOption<V3Username> item1, FSharpOption<V3Password> item2, FSharpOption<V3EncryptionKey> item3) => new Unknown(item1, item2, item3);

      [Serializable]
      public sealed class Username : V3SecurityData
      {
        internal readonly V3Username item;
        internal Username(V3Username item) { this.item = item; }
        public V3Username Item => item;
      }

      [Serializable]
      public sealed class Authorization : V3SecurityData
      {
        internal readonly V3Username item1;
        internal readonly V3Password item2;
        internal readonly SnmpAuth item3;
        internal Authorization(V3Username item1, V3Password item2, SnmpAuth item3) { this.item1 = item1; this.item2 = item2; this.item3 = item3; }
        public V3Username Item1 => item1;
        public V3Password Item2 => item2;
        public SnmpAuth Item3 => item3;
      }

      [Serializable]
      public sealed class Privacy : V3SecurityData
      {
        internal readonly V3Username item1;
        internal readonly V3Password item2;
        internal readonly SnmpAuth item3;
        internal readonly V3EncryptionKey item4;
        internal readonly SnmpEnc item5;
        internal Privacy(V3Username item1, V3Password item2, SnmpAuth item3, V3EncryptionKey item4, SnmpEnc item5)
        {
          this.item1 = item1; this.item2 = item2; this.item3 = item3; this.item4 = item4; this.item5 = item5;
        }
        public V3Username Item1 => item1;
        public V3Password Item2 => item2;
        public SnmpAuth Item3 => item3;
        public V3EncryptionKey Item4 => item4;
        public SnmpEnc Item5 => item5;
      }

      [Serializable]
      public sealed class Unknown : V3SecurityData
      {
        internal readonly FSharpOption<V3Username> item1;
        internal readonly FSharpOption<V3Password> item2;
        internal readonly FSharpOption<V3EncryptionKey> item3;
        internal Unknown(FSharpOption<V3Username> item1, FSharpOption<V3Password> item2, FSharpOption<V3EncryptionKey> item3) { this.item1 = item1; this.item2 = item2; this.item3 = item3; }
        public FSharpOption<V3Username> Item1 => item1;
        public FSharpOption<V3Password> Item2 => item2;
        public FSharpOption<V3EncryptionKey> Item3 => item3;
      }
    }

    /// <summary>
    /// Wrapper that keeps a user name apart from other strings; fromString gives None for null or
    /// empty text, while NewV3Username wraps any string, null included.
    /// </summary>
    [Serializable]
    public sealed class V3Username
    {
      internal readonly string item;
      internal V3Username(string item) { this.item = item; }
      public string Item => item;
      public static V3Username NewV3Username(string item) => new V3Username(item);
      public static FSharpOption<V3Username> fromString(string s) => string.IsNullOrEmpty(s) ? null : FSharpOption<V3Username>.Some(new V3Username(s));
    }

    /// <summary>
    /// The same wrapper and rules for a V3 password.
    /// </summary>
    [Serializable]
    public sealed class V3Password
    {
      internal readonly string item;
      internal V3Password(string item) { this.item = item; }
      public string Item => item;
      public static V3Password NewV3Password(string item) => new V3Password(item);
      public static FSharpOption<V3Password> fromString(string s) => string.IsNullOrEmpty(s) ? null : FSharpOption<V3Password>.Some(new V3Password(s));
    }

    /// <summary>
    /// The same wrapper and rules for a V3 encryption key.
    /// </summary>
    [Serializable]
    public sealed class V3EncryptionKey
    {
      internal readonly string item;
      internal V3EncryptionKey(string item) { this.item = item; }
      public string Item => item;
      public static V3EncryptionKey NewV3EncryptionKey(string item) => new V3EncryptionKey(item);
      public static FSharpOption<V3EncryptionKey> fromString(string s) => string.IsNullOrEmpty(s) ? null : FSharpOption<V3EncryptionKey>.Some(new V3EncryptionKey(s));
    }

    /// <summary>
    /// Messages to the collector mailbox: Received adds one datagram, Collect asks for all buffered
    /// ones through its reply channel.
    /// </summary>
    [Serializable]
    public abstract class CollectorMsg
    {
      internal CollectorMsg() { }
      /// <summary>
      /// Tag is 0 for Received and 1 for Collect.
      /// </summary>
      public int Tag => this is Collect ? 1 : 0;
      public bool IsReceived => this is Received;
      public bool IsCollect => this is Collect;
      public static CollectorMsg NewReceived(byte[] item) => new Received(item);
      public static CollectorMsg NewCollect(FSharpAsyncReplyChannel<FSharpList<byte[]>> item) => new Collect(item);

      public sealed class Received : CollectorMsg
      {
        internal readonly byte[] item;
        internal Received(byte[] item) { this.item = item; }
        public byte[] Item => item;
      }

      public sealed class Collect : CollectorMsg
      {
        internal readonly FSharpAsyncReplyChannel<FSharpList<byte[]>> item;
        internal Collect(FSharpAsyncReplyChannel<FSharpList<byte[]>> item) { this.item = item; }
        public FSharpAsyncReplyChannel<FSharpList<byte[]>> Item => item;
      }
    }

    /// <summary>
    /// Host-supplied check on each request's MonitorData: true keeps the request Good, false marks
    /// it Bad, and None is passed for a request without data.
    /// </summary>
    public interface ApiCallFilter
    {
      bool apply(FSharpOption<MonitorData> data);
    }
  }
}
