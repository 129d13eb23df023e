// Stands in for SnmpSharpNet: SNMP v1, v2c and v3 messages, with the v3 User-based Security Model
// (RFC 3414, 3826, 7860; AES-192/256 and 3DES keys extended as net-snmp does).
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;

namespace SnmpSharpNet
{
    /// <summary>
    /// SHA256, SHA384 and SHA512 go beyond SnmpSharpNet, whose authentication digests are only MD5
    /// and SHA1.
    /// </summary>
    public enum AuthenticationDigests { SHA1, None, MD5, SHA256, SHA384, SHA512 }
    public enum PrivacyProtocols { AES256, None, DES, TripleDES, AES128, AES192 }

    public abstract class SnmpPacket
    {
        internal SnmpPacket() { }
        public abstract Pdu Pdu { get; }
        public abstract byte[] encode();
        public abstract int decode(byte[] buf, int length);
        public static int GetProtocolVersion(byte[] buf, int length) => (int)new Rd(buf, 0, length).In(0x30).Int();
        internal static byte[] Enc(int ver, OctetString community, Pdu pdu) => Ber.Tlv(0x30, Ber.Int(ver), community.Enc(), pdu.Enc());
        internal static int Dec(int ver, OctetString community, Pdu pdu, byte[] buf, int length)
        {
            var r = new Rd(buf, 0, length).In(0x30);
            if (r.Int() != ver) throw new FormatException("wrong SNMP version");
            community.Set(r.Bytes(4)); pdu.Dec(r); return length;
        }
    }

    public class SnmpV1Packet : SnmpPacket
    {
        readonly Pdu pdu = new Pdu();
        public override Pdu Pdu => pdu;
        public OctetString Community { get; } = new OctetString(System.Text.Encoding.ASCII.GetBytes("public"));
        public override byte[] encode() => Enc(0, Community, pdu);
        public override int decode(byte[] buf, int length) => Dec(0, Community, pdu, buf, length);
    }

    public class SnmpV2Packet : SnmpPacket
    {
        readonly Pdu pdu = new Pdu();
        public override Pdu Pdu => pdu;
        public OctetString Community { get; } = new OctetString(System.Text.Encoding.ASCII.GetBytes("public"));
        public override byte[] encode() => Enc(1, Community, pdu);
        public override int decode(byte[] buf, int length) => Dec(1, Community, pdu, buf, length);
    }

    public class UserSecurityModel
    {
        internal UserSecurityModel() { }
        public OctetString EngineId { get; } = new OctetString();
        public int EngineBoots { get; set; }
        public int EngineTime { get; set; }
        internal OctetString User = new OctetString();
        internal AuthenticationDigests Auth = AuthenticationDigests.None;
        internal PrivacyProtocols Priv = PrivacyProtocols.None;
        internal byte[] AuthPw, PrivPw;
        internal int Level => (Auth != AuthenticationDigests.None ? 1 : 0) | (Priv != PrivacyProtocols.None ? 2 : 0);

        static long salt = Random.Shared.NextInt64();
        static HashAlgorithmName Alg(AuthenticationDigests d) => d switch
        {
            AuthenticationDigests.MD5 => HashAlgorithmName.MD5, AuthenticationDigests.SHA1 => HashAlgorithmName.SHA1,
            AuthenticationDigests.SHA256 => HashAlgorithmName.SHA256, AuthenticationDigests.SHA384 => HashAlgorithmName.SHA384,
            AuthenticationDigests.SHA512 => HashAlgorithmName.SHA512, _ => throw new ArgumentException("no digest")
        };
        byte[] H(byte[] x) { using var h = IncrementalHash.CreateHash(Alg(Auth)); h.AppendData(x); return h.GetHashAndReset(); }
        internal int MacLen => Auth switch { AuthenticationDigests.None => 0, AuthenticationDigests.SHA256 => 24, AuthenticationDigests.SHA384 => 32, AuthenticationDigests.SHA512 => 48, _ => 12 };

        // Password to key (1 MB expansion), localized to the engine id.
        byte[] Key(byte[] pw, byte[] eid)
        {
            using var h = IncrementalHash.CreateHash(Alg(Auth));
            var b = new byte[64];
            for (int i = 0; i < 1048576; i += 64) { for (int j = 0; j < 64; j++) b[j] = pw[(i + j) % pw.Length]; h.AppendData(b); }
            var ku = h.GetHashAndReset();
            return H(Ber.Cat(ku, eid, ku));
        }

        internal byte[] Mac(byte[] msg, byte[] eid)
        {
            using var h = IncrementalHash.CreateHMAC(Alg(Auth), Key(AuthPw, eid));
            h.AppendData(msg); return h.GetHashAndReset()[..MacLen];
        }

        // Privacy key, extended past one digest by Kul || H(Kul) (AES-192/256) or by a key made
        // from the localized key as password (3DES).
        byte[] PrivKey(byte[] eid, int need)
        {
            var k = Key(PrivPw, eid);
            while (k.Length < need) k = Ber.Cat(k, Priv == PrivacyProtocols.TripleDES ? Key(k, eid) : H(k));
            return k;
        }

        internal byte[] Crypt(bool enc, byte[] data, byte[] eid, int boots, int time, ref byte[] sp)
        {
            if (enc) sp = Ber.Be(Priv is PrivacyProtocols.DES or PrivacyProtocols.TripleDES ? (long)boots << 32 | (uint)Interlocked.Increment(ref salt) : Interlocked.Increment(ref salt), 8);
            if (sp.Length != 8) throw new CryptographicException("bad privacy parameters");
            if (Priv is PrivacyProtocols.DES or PrivacyProtocols.TripleDES)
            {
                int kl = Priv == PrivacyProtocols.DES ? 8 : 24;
                var k = PrivKey(eid, kl + 8); var s = sp;
                var iv = k[kl..(kl + 8)].Select((b, i) => (byte)(b ^ s[i])).ToArray();
                using SymmetricAlgorithm a = Priv == PrivacyProtocols.DES ? DES.Create() : TripleDES.Create();
                a.Key = k[..kl];
                if (!enc) return a.DecryptCbc(data, iv, PaddingMode.None);
                return a.EncryptCbc(Ber.Cat(data, new byte[(8 - data.Length % 8) % 8]), iv, PaddingMode.None);
            }
            int n = Priv switch { PrivacyProtocols.AES128 => 16, PrivacyProtocols.AES192 => 24, _ => 32 };
            using var aes = Aes.Create();
            aes.Key = PrivKey(eid, n)[..n];
            var fb = Ber.Cat(Ber.Be(boots, 4), Ber.Be(time, 4), sp); var o = new byte[data.Length];
            for (int i = 0; i < data.Length; i += 16)
            {
                var ks = aes.EncryptEcb(fb, PaddingMode.None); int m = Math.Min(16, data.Length - i);
                for (int j = 0; j < m; j++) o[i + j] = (byte)(data[i + j] ^ ks[j]);
                if (m == 16) fb = (enc ? o : data)[i..(i + 16)];
            }
            return o;
        }
    }

    public class SnmpV3Packet : SnmpPacket
    {
        public SnmpV3Packet() { }
        public static SnmpV3Packet DiscoveryRequest() { var p = new SnmpV3Packet(); p.NoAuthNoPriv(new byte[0]); return p; }
        public int MessageId { get; set; }
        public int MaxMessageSize { get; set; } = 65507;
        public UserSecurityModel USM { get; } = new UserSecurityModel();
        public ScopedPdu ScopedPdu { get; } = new ScopedPdu();
        public override Pdu Pdu => ScopedPdu;
        public void SetEngineTime(int boots, int time) { USM.EngineBoots = boots; USM.EngineTime = time; }
        public void NoAuthNoPriv(byte[] user) => authPriv(user, null, AuthenticationDigests.None, null, PrivacyProtocols.None);
        public void authNoPriv(byte[] user, byte[] authPassword, AuthenticationDigests digest) => authPriv(user, authPassword, digest, null, PrivacyProtocols.None);
        public void authPriv(byte[] user, byte[] authPassword, AuthenticationDigests digest, byte[] privPassword, PrivacyProtocols priv)
        {
            USM.User.Set(user); USM.AuthPw = authPassword; USM.Auth = digest; USM.PrivPw = privPassword; USM.Priv = priv;
        }

        // Header and USM of a v3 message: values, where the auth parameters sit, and a reader at msgData.
        class Hdr { internal int Id, Max, Flags, Boots, Time, AuthAt, AuthLen; internal byte[] Eid, User, PrivP; internal Rd Data; }
        static Hdr Parse(byte[] b, int n)
        {
            var r = new Rd(b, 0, n).In(0x30);
            if (r.Int() != 3) throw new FormatException("not SNMPv3");
            var h = r.In(0x30); var x = new Hdr { Id = (int)h.Int(), Max = (int)h.Int(), Flags = h.Bytes(4).FirstOrDefault() };
            if (h.Int() != 3) throw new FormatException("not USM");
            var s = r.In(4).In(0x30);
            x.Eid = s.Bytes(4); x.Boots = (int)s.Int(); x.Time = (int)s.Int(); x.User = s.Bytes(4);
            x.AuthLen = s.Bytes(4).Length; x.AuthAt = s.S; x.PrivP = s.Bytes(4); x.Data = r;
            return x;
        }

        public UserSecurityModel GetUSM(byte[] buf, int length)
        {
            var h = Parse(buf, length); MessageId = h.Id;
            var u = new UserSecurityModel { EngineBoots = h.Boots, EngineTime = h.Time };
            u.EngineId.Set(h.Eid); u.User.Set(h.User);
            return u;
        }

        public override byte[] encode()
        {
            var u = USM; var eid = u.EngineId.ToArray(); byte[] sp = new byte[0]; var data = ScopedPdu.Enc();
            if (u.Priv != PrivacyProtocols.None) data = Ber.Oct(u.Crypt(true, data, eid, u.EngineBoots, u.EngineTime, ref sp));
            bool reportable = ScopedPdu.Type is not (PduType.Response or PduType.Report or PduType.V2Trap);
            var usm = Ber.Tlv(0x30, Ber.Oct(eid), Ber.Int(u.EngineBoots), Ber.Int(u.EngineTime), u.User.Enc(), Ber.Oct(new byte[u.MacLen]), Ber.Oct(sp));
            var msg = Ber.Tlv(0x30, Ber.Int(3),
                Ber.Tlv(0x30, Ber.Int(MessageId), Ber.Int(MaxMessageSize), Ber.Oct(new[] { (byte)(u.Level | (reportable ? 4 : 0)) }), Ber.Int(3)),
                Ber.Oct(usm), data);
            if (u.Auth != AuthenticationDigests.None) u.Mac(msg, eid).CopyTo(msg, Parse(msg, msg.Length).AuthAt);
            return msg;
        }

        // Throws where the message comes at a lower security level than the packet's, or where its MAC is wrong.
        public override int decode(byte[] buf, int length)
        {
            var h = Parse(buf, length); var u = USM;
            if ((h.Flags & 3) < u.Level) throw new CryptographicException("security level below the packet's");
            if (u.Auth != AuthenticationDigests.None)
            {
                var c = buf[..length]; Array.Clear(c, h.AuthAt, h.AuthLen);
                // A wrong MAC throws CryptographicException in this stub, where SnmpSharpNet
                // throws its SnmpAuthenticationException.
                if (!u.Mac(c, h.Eid).SequenceEqual(buf[h.AuthAt..(h.AuthAt + h.AuthLen)])) throw new CryptographicException("authentication failed");
            }
            MessageId = h.Id; MaxMessageSize = h.Max; u.EngineId.Set(h.Eid); SetEngineTime(h.Boots, h.Time);
            var d = h.Data;
            if (u.Priv != PrivacyProtocols.None) { var p = u.Crypt(false, d.Bytes(4), h.Eid, h.Boots, h.Time, ref h.PrivP); d = new Rd(p, 0, p.Length); }
            ScopedPdu.Dec(d);
            return length;
        }
    }
}
