/*
 * Everything is built in one MemoryStream: the constructor writes the section header and interface
 * blocks at once, each Tcp call adds one enhanced packet block, and Save writes out whatever has
 * been added so far. Block fields follow the section's byte order through U16 and U32, while
 * network headers always go out big-endian through Be and game packet fields little-endian through
 * Le. The static builders compose through Join, Le and Var, so a test can concatenate packets
 * freely and cut the result anywhere.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

namespace RoShopWatcher.Client.Tests
{
    /// <summary>
    /// Writes small pcapng files (a section header in either byte order, one Ethernet interface
    /// with an optional if_tsresol of 10^-digits, enhanced packet blocks of Ethernet/IPv4/TCP
    /// frames) and builds the game packets as PcapngParser reads them.
    /// </summary>
    internal sealed class PcapngWriter
    {
        /// <summary>
        /// A fixed base time keeps timestamps, and the times derived from them, reproducible
        /// between runs.
        /// </summary>
        public static readonly DateTime T0 = new DateTime(2024, 5, 1, 12, 0, 0, DateTimeKind.Utc);
        private readonly MemoryStream output = new MemoryStream();
        /// <summary>
        /// Affects only pcapng block fields, never the frames inside them.
        /// </summary>
        private readonly bool big;
        /// <summary>
        /// The timestamp unit is 10^-digits seconds; 6, microseconds, is the pcapng default and
        /// needs no option.
        /// </summary>
        private readonly int digits;

        public PcapngWriter(bool big = false, int digits = 6)
        {
            this.big = big;
            this.digits = digits;
            // The byte-order magic goes through U32 like every other field, so readers see it in
            // the chosen order; both all-ones words leave the section length unspecified.
            Block(0x0A0D0D0A, Join(U32(0x1A2B3C4D), U16(1), U16(0), U32(uint.MaxValue), U32(uint.MaxValue)));
            // Option code 9 with length 1 and the exponent byte, padded to four bytes, then the
            // end-of-options marker.
            byte[] options = digits == 6 ? new byte[0] : Join(U16(9), U16(1), new byte[] { (byte)digits, 0, 0, 0 }, U16(0), U16(0));
            // Link type 1 is Ethernet; a snap length of 0 sets no limit.
            Block(1, Join(U16(1), U16(0), U32(0), options));
        }

        /// <summary>One TCP segment; flags 0x18 is PSH|ACK, 0x02 SYN, 0x12 SYN|ACK.</summary>
        public PcapngWriter Tcp(string from, string to, uint seq, byte[] payload, DateTime at, byte flags = 0x18)
        {
            string[] a = from.Split(':'), b = to.Split(':');
            // 0x50 sets a 20-byte header with no options; acknowledgment, checksum and urgent
            // pointer stay zero.
            byte[] tcp = Join(Be(int.Parse(a[1]), 2), Be(int.Parse(b[1]), 2), Be(seq, 4), Be(0, 4), new byte[] { 0x50, flags }, Be(65535, 2), Be(0, 4), payload);
            // 0x45 is IPv4 with a 20-byte header; Be(0x4000, 4) fills the identification and flags
            // words with only the don't-fragment bit set, followed by TTL 64, protocol 6 and a
            // zero checksum.
            byte[] ip = Join(new byte[] { 0x45, 0 }, Be(20 + tcp.Length, 2), Be(0x4000, 4), new byte[] { 64, 6, 0, 0 },
                IPAddress.Parse(a[0]).GetAddressBytes(), IPAddress.Parse(b[0]).GetAddressBytes(), tcp);
            // Zeroed MAC addresses, then EtherType 0x0800 for IPv4.
            byte[] frame = Join(new byte[12], Be(0x0800, 2), ip);
            long ticks = (at - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).Ticks;
            // Ticks are 10^-7 s, so 9 digits multiplies by 100 and 6 divides by 10; for example,
            // 20000001 ticks become 2000000100 ns, but only 2000000 µs, losing the last tick.
            ulong stamp = (ulong)(digits >= 7 ? ticks * (long)Math.Pow(10, digits - 7) : ticks / (long)Math.Pow(10, 7 - digits));
            // Interface 0, the 64-bit stamp as high then low word, and captured length equal to
            // original length.
            Block(6, Join(U32(0), U32((uint)(stamp >> 32)), U32((uint)stamp), U32((uint)frame.Length), U32((uint)frame.Length), frame));
            return this;
        }

        /// <summary>`data` in pieces of `size` bytes, 10 ms apart.</summary>
        public PcapngWriter Send(string from, string to, uint seq, byte[] data, int size, DateTime at)
        {
            for (int i = 0; i < data.Length; i += size)
                Tcp(from, to, seq + (uint)i, data.Skip(i).Take(size).ToArray(), at.AddMilliseconds(i / size * 10));
            return this;
        }

        public string Save(string path) { File.WriteAllBytes(path, output.ToArray()); return path; }

        private void Block(uint type, byte[] body)
        {
            // Bodies are padded to a multiple of four, and the total adds 12 bytes for the type
            // and the two length words; a 5-byte body becomes a 20-byte block.
            int padded = (body.Length + 3) / 4 * 4;
            byte[] block = Join(U32(type), U32((uint)(padded + 12)), body, new byte[padded - body.Length], U32((uint)(padded + 12)));
            output.Write(block, 0, block.Length);
        }

        /// <summary>
        /// BitConverter writes in machine order, so reversing gives big-endian on a little-endian
        /// machine.
        /// </summary>
        private byte[] U16(int value) { byte[] b = BitConverter.GetBytes((ushort)value); if (big) Array.Reverse(b); return b; }
        private byte[] U32(uint value) { byte[] b = BitConverter.GetBytes(value); if (big) Array.Reverse(b); return b; }
        /// <summary>
        /// Most significant byte first, keeping the low size bytes; Be(5121, 2) gives 0x14, 0x01.
        /// </summary>
        private static byte[] Be(long value, int size) { return Enumerable.Range(0, size).Select(i => (byte)(value >> (8 * (size - 1 - i)))).ToArray(); }

        public static byte[] Join(params byte[][] parts) { return parts.SelectMany(p => p).ToArray(); }

        /// <summary>Little-endian fields: byte, ushort, short, uint, or raw bytes.</summary>
        public static byte[] Le(params object[] parts)
        {
            // Only these types are handled; anything else, such as an int, fails the cast to
            // byte[], so callers mark literals as uint or cast them.
            return parts.SelectMany(p => p is byte ? new[] { (byte)p } : p is ushort ? BitConverter.GetBytes((ushort)p)
                : p is short ? BitConverter.GetBytes((short)p) : p is uint ? BitConverter.GetBytes((uint)p) : (byte[])p).ToArray();
        }

        public static byte[] Str(string text, int size)
        {
            // Code page 932, zero-padded to size; text longer than the field throws in BlockCopy.
            byte[] field = new byte[size], bytes = Encoding.GetEncoding(932).GetBytes(text);
            Buffer.BlockCopy(bytes, 0, field, 0, bytes.Length);
            return field;
        }

        /// <summary>
        /// The length field counts the 4-byte header, so a 114-byte body gives length 118.
        /// </summary>
        public static byte[] Var(ushort id, params object[] body) { byte[] b = Le(body); return Le(id, (ushort)(b.Length + 4), b); }
        public static byte[] MapMove(string name, ushort id = 0x0091)
        {
            // Id 0x0091 is 22 bytes with no tail; other ids add four address bytes and two more
            // bytes, and 0x0ac7 also adds a 128-byte host field.
            byte[] tail = id == 0x0091 ? new byte[0] : Join(new byte[] { 127, 0, 0, 1, 0xe9, 0x13 }, id == 0x0ac7 ? Str("map.example", 128) : new byte[0]);
            return Le(id, Str(name + ".gat", 16), (ushort)150, (ushort)180, tail);
        }
        /// <summary>
        /// Always 86 bytes: id, aid and an 80-byte name.
        /// </summary>
        public static byte[] Board(uint aid, string name, ushort id = 0x0131) { return Le(id, aid, Str(name, 80)); }

        public static byte[] Stand(uint aid, uint gid, int x, int y, byte objectType = 0)
        {
            // 104 zero bytes make a 108-byte packet that the next lines fill.
            byte[] p = Var(0x09ff, new byte[104]);
            p[4] = objectType;
            Buffer.BlockCopy(Le(aid, gid), 0, p, 5, 8);
            // x and y are packed as 10 bits each over three bytes, with 2 in the low nibble; x=150
            // and y=181 give 37, 139 and 82.
            p[63] = (byte)(x >> 2); p[64] = (byte)((x & 3) << 6 | y >> 4); p[65] = (byte)((y & 0x0f) << 4 | 2);
            // A 24-byte name is written at offsets 84 to 107, the end of the packet.
            Buffer.BlockCopy(Str("商人", 24), 0, p, 84, 24);
            return p;
        }

        /// <summary>A vending item of the layout with this size (V53, V64, V63, V47 or V22).</summary>
        public static byte[] Item(int size, uint itemId, uint price, ushort count, byte refine, uint card0 = 0, int slot = -1, ushort option = 0, short value = 0)
        {
            // Only 64 and 63 use 4-byte item and card ids; the other sizes use 2 bytes.
            bool wide = size == 64 || size == 63;
            List<byte> item = new List<byte>(Le(price, count, (ushort)0, (byte)4, wide ? (object)itemId : (ushort)itemId, (byte)1, (byte)0, refine));
            for (int i = 0; i < 4; i++) item.AddRange(wide ? Le(i == 0 ? card0 : 0u) : Le((ushort)(i == 0 ? card0 : 0)));
            // Five 5-byte option slots (id, value, parameter 1) follow the cards, except in the
            // 22-byte layout, which has none.
            for (int i = 0; size != 22 && i < 5; i++) item.AddRange(i == slot ? Le(option, value, (byte)1) : new byte[5]);
            // The rest is zero-filled to size: V53 is 47 bytes before 6 zeros, V64 is 57 before 7,
            // and a size smaller than the content throws.
            item.AddRange(new byte[size - item.Count]);
            return item.ToArray();
        }
    }
}
