// Stands in for SnmpSharpNet: BER coding, SNMP values, varbinds and PDUs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace SnmpSharpNet
{
    public enum PduType { Get = 0xA0, GetNext = 0xA1, Response = 0xA2, Set = 0xA3, GetBulk = 0xA5, Inform = 0xA6, V2Trap = 0xA7, Report = 0xA8 }

    internal static class Ber
    {
        internal static byte[] Cat(params byte[][] p) => p.SelectMany(x => x).ToArray();
        internal static byte[] Tlv(int tag, params byte[][] parts)
        {
            var c = Cat(parts); var l = new List<byte> { (byte)tag };
            if (c.Length < 128) l.Add((byte)c.Length);
            else { var n = BitConverter.GetBytes(c.Length).Reverse().SkipWhile(b => b == 0).ToArray(); l.Add((byte)(0x80 | n.Length)); l.AddRange(n); }
            l.AddRange(c); return l.ToArray();
        }
        internal static byte[] Int(long v)
        {
            var b = new List<byte>();
            do { b.Insert(0, (byte)v); v >>= 8; } while (!(v == 0 && b[0] < 0x80 || v == -1 && b[0] >= 0x80));
            return Tlv(2, b.ToArray());
        }
        internal static byte[] Oct(byte[] v) => Tlv(4, v);
        internal static long Signed(byte[] c) => c.Aggregate(c.Length > 0 && c[0] >= 0x80 ? -1L : 0L, (a, b) => a << 8 | b);
        internal static ulong Unsigned(byte[] c) => c.Aggregate(0UL, (a, b) => a << 8 | b);
        internal static byte[] Be(long v, int n) => Enumerable.Range(0, n).Select(i => (byte)(v >> 8 * (n - 1 - i))).ToArray();
    }

    // Reads BER elements from B between P and E; S is where the last content read starts.
    internal class Rd
    {
        internal byte[] B; internal int P, E, S, Tag;
        internal Rd(byte[] b, int p, int e) { B = b; P = p; E = e; }
        internal bool More => P < E;
        internal byte[] Bytes(int tag) { var r = In(tag); return B[r.P..r.E]; }
        internal Rd In(int tag)
        {
            if (P + 2 > E) throw new FormatException("truncated BER");
            Tag = B[P++]; int l = B[P++];
            if (l >= 0x80) { int n = l & 0x7F; l = 0; while (n-- > 0) l = l << 8 | B[P++]; }
            S = P; P += l;
            if (l < 0 || P > E || tag >= 0 && Tag != tag) throw new FormatException("bad BER");
            return new Rd(B, S, P);
        }
        internal long Int() => Ber.Signed(Bytes(2));
    }

    public abstract class AsnType
    {
        internal byte Tag; internal byte[] Raw;
        internal AsnType(int tag, byte[] raw) { Tag = (byte)tag; Raw = raw; }
        internal byte[] Enc() => Ber.Tlv(Tag, Raw);
        /// <summary>
        /// Tags not listed, such as Opaque (0x44), throw FormatException in this stub, while
        /// SnmpSharpNet has an Opaque type for such values.
        /// </summary>
        internal static AsnType Dec(int t, byte[] c) => t switch
        {
            2 => new Integer32(c), 4 => new OctetString(c), 5 => new Null(), 6 => new Oid(c), 0x40 => new IpAddress(c),
            0x41 => new Counter32(c), 0x42 => new Gauge32(c), 0x43 => new TimeTicks(c), 0x46 => new Counter64(c),
            0x80 => new NoSuchObject(), 0x81 => new NoSuchInstance(), 0x82 => new EndOfMibView(),
            _ => throw new FormatException($"unknown SNMP type 0x{t:X2}")
        };
    }

    public class Integer32 : AsnType
    {
        internal Integer32(byte[] c) : base(2, c) { }
        public int Value => (int)Ber.Signed(Raw);
        public override string ToString() => Value.ToString();
    }

    public class UInteger32 : AsnType
    {
        internal UInteger32(int tag, byte[] c) : base(tag, c) { }
        public uint Value => (uint)Ber.Unsigned(Raw);
        public override string ToString() => Value.ToString();
    }
    public class Counter32 : UInteger32 { internal Counter32(byte[] c) : base(0x41, c) { } }
    public class Gauge32 : UInteger32 { internal Gauge32(byte[] c) : base(0x42, c) { } }
    public class TimeTicks : UInteger32 { internal TimeTicks(byte[] c) : base(0x43, c) { } }

    public class Counter64 : AsnType
    {
        internal Counter64(byte[] c) : base(0x46, c) { }
        public ulong Value => Ber.Unsigned(Raw);
        public override string ToString() => Value.ToString();
    }

    public class OctetString : AsnType
    {
        public OctetString() : base(4, new byte[0]) { }
        internal OctetString(byte[] c) : base(4, c) { }
        public void Set(byte[] v) => Raw = (byte[])v.Clone();
        public void Set(string v) => Raw = Encoding.UTF8.GetBytes(v);
        public byte[] ToArray() => (byte[])Raw.Clone();
        public override string ToString() => Raw.All(b => b >= 0x20 && b < 0x7F || b == 9 || b == 10 || b == 13)
            ? Encoding.ASCII.GetString(Raw) : string.Join(" ", Raw.Select(b => b.ToString("X2")));
    }

    public class Oid : AsnType
    {
        internal Oid(byte[] c) : base(6, c) { }
        /// <summary>
        /// This string constructor is internal in this stub, unlike SnmpSharpNet, where callers
        /// build an Oid from dotted text with a public constructor.
        /// </summary>
        internal Oid(string s) : base(6, Parse(s)) { }
        static byte[] Parse(string s)
        {
            var n = s.Trim('.').Split('.', StringSplitOptions.RemoveEmptyEntries).Select(uint.Parse).ToList();
            if (n.Count < 2) throw new FormatException("bad OID " + s);
            n[1] += n[0] * 40; var o = new List<byte>();
            foreach (var x in n.Skip(1))
            {
                var g = new List<byte> { (byte)(x & 0x7F) };
                for (var v = x >> 7; v > 0; v >>= 7) g.Insert(0, (byte)(0x80 | v & 0x7F));
                o.AddRange(g);
            }
            return o.ToArray();
        }
        public override string ToString()
        {
            var n = new List<ulong>(); ulong v = 0;
            foreach (var b in Raw) { v = v << 7 | (uint)(b & 0x7F); if (b < 0x80) { n.Add(v); v = 0; } }
            if (n.Count > 0) { var f = Math.Min(n[0] / 40, 2); n.Insert(0, f); n[1] -= f * 40; }
            return string.Join(".", n);
        }
    }

    public class IpAddress : AsnType
    {
        internal IpAddress(byte[] c) : base(0x40, c) { }
        public override string ToString() => string.Join(".", Raw);
    }

    public class Null : AsnType { internal Null() : base(5, new byte[0]) { } public override string ToString() => "Null"; }
    public class NoSuchObject : AsnType { internal NoSuchObject() : base(0x80, new byte[0]) { } public override string ToString() => "noSuchObject"; }
    public class NoSuchInstance : AsnType { internal NoSuchInstance() : base(0x81, new byte[0]) { } public override string ToString() => "noSuchInstance"; }
    public class EndOfMibView : AsnType { internal EndOfMibView() : base(0x82, new byte[0]) { } public override string ToString() => "endOfMibView"; }

    public class Vb
    {
        internal Vb(Oid oid, AsnType value) { Oid = oid; Value = value; }
        public Oid Oid { get; }
        public AsnType Value { get; }
    }

    public class VbCollection : IEnumerable<Vb>
    {
        internal readonly List<Vb> L = new List<Vb>();
        internal VbCollection() { }
        public void Add(string oid) => L.Add(new Vb(new Oid(oid), new Null()));
        public int Count => L.Count;
        public Vb this[int i] => L[i];
        public IEnumerator<Vb> GetEnumerator() => L.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Pdu
    {
        /// <summary>
        /// The constructor is internal here, so callers cannot create a Pdu themselves, unlike
        /// SnmpSharpNet, whose public Pdu constructors also take a PduType.
        /// </summary>
        internal Pdu() { }
        public PduType Type { get; set; } = PduType.Get;
        public int RequestId { get; set; }
        public int ErrorStatus { get; internal set; }
        public int ErrorIndex { get; internal set; }
        public VbCollection VbList { get; } = new VbCollection();
        internal virtual byte[] Enc() => Ber.Tlv((int)Type, Ber.Int(RequestId), Ber.Int(ErrorStatus), Ber.Int(ErrorIndex),
            Ber.Tlv(0x30, VbList.Select(v => Ber.Tlv(0x30, v.Oid.Enc(), v.Value.Enc())).ToArray()));
        internal virtual void Dec(Rd r)
        {
            var p = r.In(-1); Type = (PduType)r.Tag;
            RequestId = (int)p.Int(); ErrorStatus = (int)p.Int(); ErrorIndex = (int)p.Int();
            var l = p.In(0x30); VbList.L.Clear();
            while (l.More) { var v = l.In(0x30); var o = new Oid(v.Bytes(6)); var c = v.Bytes(-1); VbList.L.Add(new Vb(o, AsnType.Dec(v.Tag, c))); }
        }
    }

    public class ScopedPdu : Pdu
    {
        internal ScopedPdu() { }
        public OctetString ContextEngineId { get; } = new OctetString();
        public OctetString ContextName { get; } = new OctetString();
        internal override byte[] Enc() => Ber.Tlv(0x30, ContextEngineId.Enc(), ContextName.Enc(), base.Enc());
        internal override void Dec(Rd r)
        {
            var s = r.In(0x30); ContextEngineId.Set(s.Bytes(4)); ContextName.Set(s.Bytes(4)); base.Dec(s);
        }
    }
}
