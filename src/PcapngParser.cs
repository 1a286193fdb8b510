using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace RoShopWatcher.Client
{
    /// <summary>
    /// Reads a pcapng capture as pktmon's etl2pcap writes it, reassembles the server-to-client side
    /// of each TCP connection and decodes the game packets in it (a 2-byte little-endian id, then a
    /// fixed size or a 2-byte length; names in code page 932).
    /// </summary>
    internal static class PcapngParser
    {
        private const uint SectionHeader = 0x0A0D0D0A;
        private static readonly Encoding ShiftJis = Encoding.GetEncoding(932);
        private static readonly DateTime UnixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        // Item layouts of 0x0800 in the order they are tried. Wide layouts carry 4-byte item ids
        // and cards.
        private static readonly Layout[] VendingLayouts =
        {
            new Layout { Name = "V53", Size = 53, Wide = false, Options = true },
            new Layout { Name = "V64", Size = 64, Wide = true, Options = true },
            new Layout { Name = "V63", Size = 63, Wide = true, Options = true },
            new Layout { Name = "V47", Size = 47, Wide = false, Options = true },
            new Layout { Name = "V22", Size = 22, Wide = false, Options = false }
        };
        // Items of 0x0818: 9 bytes with a 2-byte item id or 11 with a 4-byte one, tried in this
        // order. The names are this parser's own, recorded in PacketLayout.
        private static readonly Layout[] BuyingLayouts =
        {
            new Layout { Name = "B9", Size = 9, Wide = false },
            new Layout { Name = "B11", Size = 11, Wide = true }
        };

        private sealed class Layout
        {
            public string Name;
            public int Size;
            public bool Wide;
            public bool Options;
        }

        private sealed class Segment
        {
            public uint Seq;
            public byte[] Data;
            public DateTime At;
        }

        private sealed class Connection
        {
            public int Index;
            public string First, Second, Client;
            public int FirstPort, SecondPort;
            public readonly Dictionary<string, List<Segment>> Segments = new Dictionary<string, List<Segment>>(StringComparer.Ordinal);
            public readonly Dictionary<string, uint> Isn = new Dictionary<string, uint>(StringComparer.Ordinal);
            public string Server { get { return Client == First ? Second : First; } }
            public string Flow { get { return Client + ">" + Server; } }
            public string Id { get { return "tcp" + Index; } }
        }

        private sealed class Capture
        {
            public string Id;
            public int Frames;
            public readonly List<Connection> Connections = new List<Connection>();
            public readonly Dictionary<string, Connection> ByKey = new Dictionary<string, Connection>(StringComparer.Ordinal);
        }

        /// <summary>
        /// A contiguous stretch of one direction's bytes. Starts and Times record, for each piece
        /// that was appended, its stream offset and the time of the segment that brought it.
        /// </summary>
        private sealed class Run
        {
            public long Offset;
            public byte[] Data;
            public readonly List<long> Starts = new List<long>();
            public readonly List<DateTime> Times = new List<DateTime>();
        }

        private sealed class Packet
        {
            public int Id;
            public int Run;
            public long Offset;
            public byte[] Data;
            public int At;
            public int Length;
            public DateTime Time;
            public int Epoch;
        }

        private sealed class Decoded
        {
            public readonly List<Packet> Packets = new List<Packet>();
            public int Gaps;
            public bool StartMissing;
            public int Rejected;
            public int Skipped;
            public readonly SortedSet<int> SkippedIds = new SortedSet<int>();
        }

        public static CaptureParseResult Parse(string path)
        {
            Capture capture = Read(path);
            CaptureParseResult result = new CaptureParseResult
            {
                CaptureId = capture.Id,
                FrameCount = capture.Frames,
                TcpStreamCount = capture.Connections.Count
            };
            foreach (Connection connection in capture.Connections)
            {
                Decoded decoded = Decode(connection);
                result.RejectedListingCount += decoded.Rejected;
                // A map move starts a new map session (epoch). Boards and stand entries are kept per
                // session and AID, so a list only links to what was seen in its own session.
                List<Packet> moves = new List<Packet>();
                Dictionary<string, List<Packet>> boards = new Dictionary<string, List<Packet>>(StringComparer.Ordinal);
                Dictionary<string, List<Packet>> stands = new Dictionary<string, List<Packet>>(StringComparer.Ordinal);
                List<Packet> listings = new List<Packet>();
                foreach (Packet packet in decoded.Packets)
                {
                    packet.Epoch = moves.Count;
                    if (IsMapMove(packet.Id)) moves.Add(packet);
                    else if (packet.Id == 0x0131 || packet.Id == 0x0814) Add(boards, packet.Epoch + ":" + packet.Id + ":" + Aid(packet), packet);
                    else if (packet.Id == 0x09ff) Add(stands, packet.Epoch + ":" + Aid(packet), packet);
                    else if (IsListing(packet.Id)) listings.Add(packet);
                }
                HashSet<string> linkedBoards = new HashSet<string>(StringComparer.Ordinal);
                foreach (Packet listing in listings)
                {
                    string boardKey = listing.Epoch + ":" + (listing.Id == 0x0818 ? 0x0814 : 0x0131) + ":" + Aid(listing);
                    List<Packet> board;
                    if (boards.TryGetValue(boardKey, out board)) linkedBoards.Add(boardKey);
                    ShopObservation shop = Observe(capture, connection, decoded, moves, listing, board == null ? null : Pick(board, listing), stands);
                    Layout layout;
                    shop.Items.AddRange(ReadItems(listing.Data, listing.At, listing.Length, out layout));
                    shop.PacketLayout = layout.Name;
                    // The list's UniqueID or StoreID; the old list 0x0133 carries none.
                    shop.ProxyVendorId = listing.Id == 0x0133 ? (uint?)null : U32(listing.Data, listing.At + 8);
                    shop.ListingComplete = true;
                    shop.RecordKind = "reference";
                    // MemorySampler.Apply makes the record "normal" and clears this once the memory
                    // context links; until then it names the first thing still missing.
                    shop.HoldReason = !shop.PacketEvidenceComplete ? "packet_evidence_incomplete"
                        : !shop.PositionLinkVerified ? "position_link_unverified" : "memory_context_unverified";
                    result.Shops.Add(shop);
                }
                // A board whose list never came in its map session becomes a position record, from
                // the last time the board was seen.
                foreach (KeyValuePair<string, List<Packet>> board in boards.Where(b => !linkedBoards.Contains(b.Key)))
                {
                    Packet last = board.Value[board.Value.Count - 1];
                    ShopObservation shop = Observe(capture, connection, decoded, moves, last, last, stands);
                    shop.RecordKind = "position";
                    shop.HoldReason = "listing_not_observed";
                    result.Shops.Add(shop);
                }
            }
            return result;
        }

        public static List<DiscoveryMapEvent> ReadDiscoveryMaps(string path, List<object> diagnostics)
        {
            Capture capture = Read(path);
            List<DiscoveryMapEvent> events = new List<DiscoveryMapEvent>();
            foreach (Connection connection in capture.Connections)
            {
                Decoded decoded = Decode(connection);
                List<Packet> moves = decoded.Packets.Where(p => IsMapMove(p.Id)).ToList();
                events.AddRange(moves.Select(p => new DiscoveryMapEvent
                {
                    Name = MapName(p.Data, p.At + 2),
                    Flow = connection.Flow,
                    AtUtc = p.Time
                }));
                // Connections are named by their index only, so the diagnostic holds no addresses.
                diagnostics.Add(new
                {
                    connection = connection.Index,
                    packets = decoded.Packets.Count,
                    gaps = decoded.Gaps,
                    unknown_skipped = decoded.Skipped,
                    unknown_ids = decoded.SkippedIds.Take(32).Select(id => "0x" + id.ToString("x4")).ToArray(),
                    map_moves = moves.Count
                });
            }
            return events.OrderBy(e => e.AtUtc).ToList();
        }

        /// <summary>
        /// Fills what a list and a position record share: ids, flow, time, map session, the board's
        /// shop name and the stand entry's position. `at` is the list, or the board of a position
        /// record.
        /// </summary>
        private static ShopObservation Observe(Capture capture, Connection connection, Decoded decoded,
            List<Packet> moves, Packet at, Packet board, Dictionary<string, List<Packet>> stands)
        {
            Packet move = at.Epoch > 0 ? moves[at.Epoch - 1] : null;
            // The evidence is complete when no gap lies between the session start (the map move,
            // or the start of the stream) and the end of this packet, i.e. both are in one run.
            int startRun = move != null ? move.Run : decoded.StartMissing ? -1 : 0;
            ShopObservation shop = new ShopObservation
            {
                ObservationId = Hash(capture.Id + ":" + connection.Id + ":" + at.Offset),
                CaptureId = capture.Id,
                ConnectionId = connection.Id,
                ConnectionFlow = connection.Flow,
                ObservedAtUtc = at.Time,
                VendorAid = Aid(at),
                ProxyEpochId = Hash(capture.Id + ":" + connection.Id + ":" + (move == null ? "start" : move.Offset.ToString())),
                ShopType = at.Id == 0x0818 || at.Id == 0x0814 ? "buying" : "vending",
                MapCandidate = move == null ? null : MapName(move.Data, move.At + 2),
                PacketEvidenceComplete = at.Run == startRun,
                ShopName = board == null ? string.Empty : Text(board.Data, board.At + 6, 80),
                ShopNameStatus = board == null ? "missing" : "observed"
            };
            List<Packet> entries;
            Packet stand = stands.TryGetValue(at.Epoch + ":" + Aid(at), out entries) ? Pick(entries, at) : null;
            shop.CoordinateStatus = stand == null ? "missing" : "observed";
            if (stand == null)
            {
                shop.PositionLinkReason = "stand_entry_not_observed";
                return shop;
            }
            byte[] d = stand.Data;
            int s = stand.At;
            bool player = d[s + 4] == 0;
            shop.VendorGid = U32(d, s + 9);
            shop.ActorKind = player ? "player" : "other";
            // PosDir[3]: x = (p0 << 2) | (p1 >> 6), y = ((p1 & 0x3f) << 4) | (p2 >> 4).
            shop.X = (d[s + 63] << 2) | (d[s + 64] >> 6);
            shop.Y = ((d[s + 64] & 0x3f) << 4) | (d[s + 65] >> 4);
            shop.PositionObservedAtUtc = stand.Time;
            // Vendors and buyers are players, and a gap between the entry and the packet could hide
            // a map move, so either one withholds the link.
            shop.PositionLinkVerified = player && stand.Run == at.Run;
            shop.PositionLinkReason = !player ? "actor_not_player" : stand.Run != at.Run ? "packet_gap_between" : "aid_same_map_session";
            return shop;
        }

        private static void Add(Dictionary<string, List<Packet>> map, string key, Packet packet)
        {
            List<Packet> list;
            if (!map.TryGetValue(key, out list)) map[key] = list = new List<Packet>();
            list.Add(packet);
        }

        /// <summary>
        /// The last packet before `at` in stream order, else the first one after it.
        /// </summary>
        private static Packet Pick(List<Packet> packets, Packet at)
        {
            return packets.LastOrDefault(p => p.Offset < at.Offset) ?? packets[0];
        }

        private static uint Aid(Packet packet)
        {
            return U32(packet.Data, packet.At + (IsListing(packet.Id) ? 4 : packet.Id == 0x09ff ? 5 : 2));
        }

        private static bool IsMapMove(int id)
        {
            return id == 0x0091 || id == 0x0092 || id == 0x0ac7;
        }

        private static bool IsListing(int id)
        {
            return id == 0x0800 || id == 0x0133 || id == 0x0818;
        }

        private static Capture Read(string path)
        {
            Capture capture = new Capture();
            using (FileStream file = File.OpenRead(path))
            {
                using (SHA256 sha = SHA256.Create())
                {
                    // The whole file's hash, so the same capture always gets the same id.
                    capture.Id = Hex(sha.ComputeHash(file), 32);
                }
                file.Position = 0;
                bool big = false;
                List<int> links = new List<int>();
                List<BigInteger> units = new List<BigInteger>();
                DateTime last = UnixEpoch;
                byte[] head = new byte[12];
                for (bool first = true; ; first = false)
                {
                    int got = ReadFully(file, head, 0, 8);
                    if (got == 0 && !first) break;
                    // The section header's type reads the same in either byte order.
                    uint type = got < 4 ? 0 : U32(head, 0, big);
                    if (first && type != SectionHeader) throw new InvalidDataException("pcapng_invalid");
                    if (got < 8) throw new InvalidDataException("pcapng_truncated");
                    int have = 8;
                    if (type == SectionHeader)
                    {
                        if (ReadFully(file, head, 8, 4) < 4) throw new InvalidDataException("pcapng_truncated");
                        uint magic = U32(head, 8, false);
                        if (magic != 0x1A2B3C4D && magic != 0x4D3C2B1A) throw new InvalidDataException("pcapng_invalid");
                        big = magic == 0x4D3C2B1A;
                        links.Clear();
                        units.Clear();
                        have = 12;
                    }
                    long length = U32(head, 4, big);
                    if (length < 12 || length % 4 != 0 || type == SectionHeader && length < 28) throw new InvalidDataException("pcapng_invalid");
                    if (length - have > file.Length - file.Position) throw new InvalidDataException("pcapng_truncated");
                    byte[] block = new byte[length];
                    Buffer.BlockCopy(head, 0, block, 0, have);
                    if (ReadFully(file, block, have, (int)length - have) < length - have) throw new InvalidDataException("pcapng_truncated");
                    if (U32(block, (int)length - 4, big) != length) throw new InvalidDataException("pcapng_invalid");
                    if (type == 1)
                    {
                        // Interface description: link type, then options; if_tsresol (9) gives the
                        // timestamp unit, 10^-n or with the top bit set 2^-n, by default 10^-6.
                        if (length < 20) throw new InvalidDataException("pcapng_invalid");
                        BigInteger perSecond = 1000000;
                        for (int at = 16; at + 4 <= length - 4; )
                        {
                            int code = U16(block, at, big), size = U16(block, at + 2, big);
                            if (code == 0) break;
                            if (code == 9 && size == 1 && at + 5 <= length - 4)
                            {
                                perSecond = (block[at + 4] & 0x80) == 0 ? BigInteger.Pow(10, block[at + 4]) : BigInteger.One << (block[at + 4] & 0x7f);
                            }
                            at += 4 + (size + 3) / 4 * 4;
                        }
                        links.Add(U16(block, 8, big));
                        units.Add(perSecond);
                    }
                    else if (type == 6 || type == 3)
                    {
                        // Enhanced packet blocks carry interface, time and captured length; simple
                        // packet blocks belong to interface 0 and keep the previous packet's time.
                        int header = type == 6 ? 28 : 12;
                        long face = type == 6 ? U32(block, 8, big) : 0;
                        long captured = type == 6 ? U32(block, 20, big) : Math.Min(U32(block, 8, big), length - 16);
                        if (length < header + 4 || face >= links.Count || captured > length - header - 4) throw new InvalidDataException("pcapng_invalid");
                        if (type == 6)
                        {
                            BigInteger stamp = ((BigInteger)U32(block, 12, big) << 32) | U32(block, 16, big);
                            BigInteger ticks = stamp * TimeSpan.TicksPerSecond / units[(int)face];
                            if (ticks > (DateTime.MaxValue - UnixEpoch).Ticks) throw new InvalidDataException("pcapng_timestamp");
                            last = UnixEpoch.AddTicks((long)ticks);
                        }
                        capture.Frames++;
                        // Link type 1 is Ethernet; packets of other interfaces are counted only.
                        if (links[(int)face] == 1) ReadFrame(capture, block, header, (int)captured, last);
                    }
                }
            }
            // The client is the side that sent a plain SYN (or received the SYN-ACK); without a
            // handshake in the capture it is the side with the higher (ephemeral) port.
            foreach (Connection connection in capture.Connections.Where(c => c.Client == null))
            {
                connection.Client = connection.FirstPort > connection.SecondPort ? connection.First : connection.Second;
            }
            return capture;
        }

        private static void ReadFrame(Capture capture, byte[] b, int at, int size, DateTime time)
        {
            int end = at + size, ip = at + 14;
            // Ethernet with IPv4 (0x0800), carrying TCP (6), not fragmented.
            if (size < 34 || U16(b, at + 12, true) != 0x0800 || b[ip] >> 4 != 4) return;
            int ipHeader = (b[ip] & 0x0f) * 4, total = U16(b, ip + 2, true);
            if (ipHeader < 20 || total < ipHeader + 20 || ip + total > end || b[ip + 9] != 6 || (U16(b, ip + 6, true) & 0x3fff) != 0) return;
            int tcp = ip + ipHeader, tcpHeader = (b[tcp + 12] >> 4) * 4;
            if (tcpHeader < 20 || tcpHeader > total - ipHeader) return;
            int sourcePort = U16(b, tcp, true), targetPort = U16(b, tcp + 2, true);
            string source = b[ip + 12] + "." + b[ip + 13] + "." + b[ip + 14] + "." + b[ip + 15] + ":" + sourcePort;
            string target = b[ip + 16] + "." + b[ip + 17] + "." + b[ip + 18] + "." + b[ip + 19] + ":" + targetPort;
            string key = string.CompareOrdinal(source, target) < 0 ? source + "|" + target : target + "|" + source;
            Connection connection;
            if (!capture.ByKey.TryGetValue(key, out connection))
            {
                connection = new Connection { Index = capture.Connections.Count + 1, First = source, Second = target, FirstPort = sourcePort, SecondPort = targetPort };
                capture.ByKey[key] = connection;
                capture.Connections.Add(connection);
            }
            uint seq = U32(b, tcp + 4, true);
            byte flags = b[tcp + 13];
            if ((flags & 0x02) != 0)
            {
                // SYN: the sender's data starts one past this sequence number.
                connection.Isn[source] = seq;
                connection.Client = (flags & 0x10) == 0 ? source : target;
                seq++;
            }
            int payload = total - ipHeader - tcpHeader;
            if (payload == 0) return;
            byte[] data = new byte[payload];
            Buffer.BlockCopy(b, tcp + tcpHeader, data, 0, payload);
            List<Segment> segments;
            if (!connection.Segments.TryGetValue(source, out segments)) connection.Segments[source] = segments = new List<Segment>();
            segments.Add(new Segment { Seq = seq, Data = data, At = time });
        }

        /// <summary>
        /// Reassembles the server-to-client bytes of a connection by sequence number and decodes the
        /// known packets from them.
        /// </summary>
        private static Decoded Decode(Connection connection)
        {
            Decoded decoded = new Decoded();
            List<Segment> segments;
            if (!connection.Segments.TryGetValue(connection.Server, out segments)) return decoded;
            uint isn;
            bool started = connection.Isn.TryGetValue(connection.Server, out isn);
            // Offsets count from the byte after the SYN, or without one from the lowest sequence
            // number seen. Sorting by offset, then time, puts the first copy of a segment first, so
            // the copies pktmon records at other components are dropped as duplicates.
            uint origin = started ? isn + 1 : segments[0].Seq;
            long shift = started ? 0 : -segments.Min(s => (long)(int)(s.Seq - origin));
            List<Run> runs = new List<Run>();
            Run run = null;
            long end = 0;
            MemoryStream bytes = null;
            foreach (Segment segment in segments.OrderBy(s => (int)(s.Seq - origin)).ThenBy(s => s.At))
            {
                long from = (int)(segment.Seq - origin) + shift, to = from + segment.Data.Length;
                if (from < 0 || run != null && to <= end) continue;
                if (run == null || from > end)
                {
                    // A missing range ends the run; the next one starts where data comes again.
                    if (run != null) run.Data = bytes.ToArray();
                    runs.Add(run = new Run { Offset = from });
                    bytes = new MemoryStream();
                    end = from;
                }
                run.Starts.Add(end);
                run.Times.Add(segment.At);
                bytes.Write(segment.Data, (int)(end - from), (int)(to - end));
                end = to;
            }
            if (run == null) return decoded;
            run.Data = bytes.ToArray();
            decoded.StartMissing = started && runs[0].Offset > 0;
            decoded.Gaps = runs.Count - 1 + (decoded.StartMissing ? 1 : 0);
            for (int index = 0; index < runs.Count; index++)
            {
                ReadPackets(runs[index], index, index == 0 && started && !decoded.StartMissing, decoded);
            }
            return decoded;
        }

        /// <summary>
        /// Walks one run packet by packet. While in step (from a known stream start or after a
        /// packet that validated), a known packet is read by its length. Otherwise, and after an
        /// unknown id, it looks at each following offset for a known packet that validates whole.
        /// </summary>
        private static void ReadPackets(Run run, int index, bool synced, Decoded decoded)
        {
            byte[] d = run.Data;
            int pos = 0, end = d.Length;
            while (pos + 2 <= end)
            {
                int id = U16(d, pos), length = Length(d, pos, end, id);
                // 0x02eb and 0x0132 have nothing to check, so they are read only while in step.
                if (length > 0 && pos + length <= end && (synced || id != 0x02eb && id != 0x0132) && Valid(d, pos, length, id))
                {
                    decoded.Packets.Add(new Packet
                    {
                        Id = id,
                        Run = index,
                        Offset = run.Offset + pos,
                        Data = d,
                        At = pos,
                        Length = length,
                        Time = TimeOf(run, run.Offset + pos, run.Offset + pos + length)
                    });
                    pos += length;
                    synced = true;
                    continue;
                }
                if (synced && IsListing(id) && length >= 4)
                {
                    // A list that cannot be read whole (cut by a gap or the end of the capture, a
                    // length that fits no layout, items that do not validate) is never accepted.
                    decoded.Rejected++;
                    if (pos + length > end) break;
                    pos += length;
                    continue;
                }
                if (synced && length > 0 && pos + length > end) break;
                if (synced)
                {
                    decoded.Skipped++;
                    decoded.SkippedIds.Add(id);
                }
                synced = false;
                pos++;
            }
        }

        /// <summary>
        /// The packet's length: fixed, or the length field of a variable one. -1 for an unknown id; 4
        /// (more than is left) when the length field lies beyond the end of the run.
        /// </summary>
        private static int Length(byte[] d, int pos, int end, int id)
        {
            switch (id)
            {
                case 0x0091: return 22;
                case 0x0092: return 28;
                case 0x0ac7: return 156;
                case 0x02eb: return 13;
                case 0x0131: case 0x0814: return 86;
                case 0x0132: return 6;
                case 0x09ff: case 0x0133: case 0x0800: case 0x0818: return pos + 4 <= end ? U16(d, pos + 2) : 4;
                default: return -1;
            }
        }

        private static bool Valid(byte[] d, int pos, int length, int id)
        {
            Layout layout;
            switch (id)
            {
                case 0x0091: case 0x0092: return MapName(d, pos + 2) != null;
                case 0x0ac7: return MapName(d, pos + 2) != null && Text(d, pos + 28, 128) != null;
                case 0x0131: case 0x0814: return !string.IsNullOrEmpty(Text(d, pos + 6, 80));
                case 0x09ff: return length == 108 && Text(d, pos + 84, 24) != null;
                case 0x0133: case 0x0800: case 0x0818: return ReadItems(d, pos, length, out layout) != null;
                default: return true;
            }
        }

        /// <summary>
        /// The items of a list, or null when its length fits no layout or an item is not sane. The
        /// layout is the first whose size divides the bytes after the header.
        /// </summary>
        private static List<ShopItem> ReadItems(byte[] d, int pos, int length, out Layout layout)
        {
            int id = U16(d, pos), header = id == 0x0133 ? 8 : id == 0x0800 ? 12 : 16;
            Layout[] layouts = id == 0x0133 ? new[] { VendingLayouts[4] } : id == 0x0800 ? VendingLayouts : BuyingLayouts;
            layout = length > header ? layouts.FirstOrDefault(l => (length - header) % l.Size == 0) : null;
            if (layout == null) return null;
            int idSize = layout.Wide ? 4 : 2;
            List<ShopItem> items = new List<ShopItem>();
            for (int at = pos + header; at < pos + length; at += layout.Size)
            {
                ShopItem item = new ShopItem { Price = U32(d, at), Quantity = (uint)U16(d, at + 4) };
                if (id == 0x0818)
                {
                    // Buying lists: price, count, type, item id; no refine, cards or options.
                    item.ItemTypeRaw = d[at + 6];
                    item.ItemId = Number(d, at + 7, idSize);
                }
                else
                {
                    // Vending: price, count, index, type, item id, identified, damaged, refine,
                    // card[4], then options when the layout has them.
                    item.ItemTypeRaw = d[at + 8];
                    item.ItemId = Number(d, at + 9, idSize);
                    int flags = at + 9 + idSize;
                    if (d[flags] > 1 || d[flags + 1] > 1 || d[flags + 2] > 20) return null;
                    item.Refine = d[flags + 2];
                    item.RawSlots = Enumerable.Range(0, 4).Select(i => Number(d, flags + 3 + i * idSize, idSize)).ToArray();
                    for (int slot = 0; layout.Options && slot < 5; slot++)
                    {
                        int option = flags + 3 + 4 * idSize + slot * 5;
                        if (U16(d, option) == 0) continue;
                        item.Options.Add(new ItemOption
                        {
                            Slot = slot,
                            OptionId = (ushort)U16(d, option),
                            Value = (short)U16(d, option + 2),
                            Parameter = d[option + 4]
                        });
                    }
                }
                if (item.Quantity == 0 || item.ItemId == 0) return null;
                items.Add(item);
            }
            return items;
        }

        /// <summary>
        /// A map name field "name.gat" as "name", or null when it is not one.
        /// </summary>
        private static string MapName(byte[] d, int at)
        {
            string text = Text(d, at, 16);
            if (text == null || !text.EndsWith(".gat", StringComparison.Ordinal)) return null;
            text = text.Substring(0, text.Length - 4);
            return Regex.IsMatch(text, "^[a-z0-9_@-]{1,32}$") ? text : null;
        }

        /// <summary>
        /// A fixed-size NUL-padded string in code page 932, or null when it holds a control
        /// character or anything but NULs after its end.
        /// </summary>
        private static string Text(byte[] d, int at, int size)
        {
            int stop = Array.IndexOf(d, (byte)0, at, size);
            if (stop < 0) stop = at + size;
            for (int i = at; i < at + size; i++)
            {
                if (i < stop ? d[i] < 0x20 || d[i] == 0x7f : d[i] != 0) return null;
            }
            return ShiftJis.GetString(d, at, stop - at);
        }

        /// <summary>
        /// The time of the latest segment that brought any of the bytes [from, to): the moment the
        /// packet was complete.
        /// </summary>
        private static DateTime TimeOf(Run run, long from, long to)
        {
            int i = run.Starts.BinarySearch(from);
            if (i < 0) i = ~i - 1;
            DateTime at = run.Times[i];
            for (i++; i < run.Starts.Count && run.Starts[i] < to; i++)
            {
                if (run.Times[i] > at) at = run.Times[i];
            }
            return at;
        }

        private static int ReadFully(Stream stream, byte[] buffer, int offset, int count)
        {
            int total = 0, got;
            while (total < count && (got = stream.Read(buffer, offset + total, count - total)) > 0) total += got;
            return total;
        }

        private static int U16(byte[] b, int at, bool big = false)
        {
            return big ? b[at] << 8 | b[at + 1] : b[at] | b[at + 1] << 8;
        }

        private static uint U32(byte[] b, int at, bool big = false)
        {
            return big ? (uint)(b[at] << 24 | b[at + 1] << 16 | b[at + 2] << 8 | b[at + 3])
                : (uint)(b[at] | b[at + 1] << 8 | b[at + 2] << 16 | b[at + 3] << 24);
        }

        private static uint Number(byte[] b, int at, int size)
        {
            return size == 2 ? (uint)U16(b, at) : U32(b, at);
        }

        private static string Hash(string text)
        {
            using (SHA256 sha = SHA256.Create())
            {
                return Hex(sha.ComputeHash(Encoding.UTF8.GetBytes(text)), 16);
            }
        }

        private static string Hex(byte[] bytes, int count)
        {
            return string.Concat(bytes.Take(count).Select(b => b.ToString("x2")));
        }
    }
}
