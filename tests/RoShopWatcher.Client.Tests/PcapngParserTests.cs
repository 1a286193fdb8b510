/*
 * Runs PcapngParser end to end on captures written by PcapngWriter, with game packets from its
 * static builders sent mostly server to client over TCP. Each test chooses how the stream is cut
 * into segments, saves a pcapng in a per-test temporary data folder, and checks the
 * ShopObservation records, counters or discovery events the parser returns. Covered are layout
 * decoding, reassembly through duplicated, swapped and retransmitted segments, gaps, unknown
 * packets, timestamp resolution and byte order, the error codes for bad files, and the last path
 * in which MemorySampler adds world and map context before LocalOutbox writes the batch.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using Xunit;
using static RoShopWatcher.Client.Tests.PcapngWriter;

namespace RoShopWatcher.Client.Tests
{
    public class PcapngParserTests : IDisposable
    {
        /// <summary>
        /// Flow puts the client first, which is how observations and map events write a
        /// connection's direction.
        /// </summary>
        private const string Client = "192.168.0.2:50001", Server = "10.0.0.1:5121", Flow = Client + ">" + Server;
        // The outbox lands in this folder.
        private readonly TemporaryDataHome data = new TemporaryDataHome();

        /// <summary>
        /// xUnit makes a new instance per test and disposes it afterwards, so every test gets its
        /// own data folder.
        /// </summary>
        public void Dispose() { data.Dispose(); }

        /// <summary>
        /// This name hides System.IO.File inside the class, which is why that type is written out
        /// in full below.
        /// </summary>
        private string File(string name) { return Path.Combine(data.Folder, name); }
        private static DateTime Ms(int ms) { return T0.AddMilliseconds(ms); }
        /// <summary>
        /// Sends the stream from server to client in 1000-byte pieces starting at sequence 1 and
        /// T0, 10 ms apart.
        /// </summary>
        private string Capture(byte[] stream, string name) { return new PcapngWriter().Send(Server, Client, 1, stream, 1000, T0).Save(File(name)); }

        /// <summary>
        /// One list packet for vendor aid with proxy id 77 and two items of the given layout: the
        /// first carries card 4001 and option 13 with value -5 in slot 2. With size 53 the body is
        /// 4+4+2×53 = 114 bytes, so the packet is 118.
        /// </summary>
        private static byte[] VendingList(uint aid, int size = 53)
        {
            return Var(0x0800, aid, 77u, Item(size, 1201, 5000, 2, 7, 4001, 2, 13, -5), Item(size, 501, 10, 30, 0));
        }

        [Fact]
        public void VendingListWithBoardAndStandGivesOneCompleteObservation()
        {
            // The server's port is the higher one here, so only the handshake tells the sides apart.
            const string server = "10.0.0.1:60000";
            // Sequence numbers follow the game packets: the SYN|ACK takes 5000, so data starts at
            // 5001; the 22-byte map move plus the 108-byte stand end at offset 130, and the
            // 86-byte board ends at 216, where the list begins.
            byte[] list = VendingList(2000001);
            string path = new PcapngWriter()
                .Tcp(Client, server, 1000, new byte[0], T0, 0x02).Tcp(server, Client, 5000, new byte[0], T0, 0x12)
                // The client's own bytes are never parsed: this board must not become a record.
                .Tcp(Client, server, 1001, Board(99, "client"), T0)
                .Tcp(server, Client, 5001, Join(MapMove("prontera"), Stand(2000001, 150001, 150, 181)), Ms(100))
                .Tcp(server, Client, 5001 + 130, Board(2000001, "露店テスト"), Ms(200))
                .Tcp(server, Client, 5001 + 216, list.Take(40).ToArray(), Ms(300))
                .Tcp(server, Client, 5001 + 256, list.Skip(40).ToArray(), Ms(350))
                .Save(File("one.pcapng"));
            CaptureParseResult result = PcapngParser.Parse(path);

            // The capture id is the lowercase hex SHA-256 of the whole file.
            string sha = string.Concat(SHA256.Create().ComputeHash(System.IO.File.ReadAllBytes(path)).Select(b => b.ToString("x2")));
            // All seven frames are counted, including the handshake and the client segment, but
            // they form a single TCP stream.
            Assert.Equal(new object[] { sha, 7, 1, 0 }, new object[] { result.CaptureId, result.FrameCount, result.TcpStreamCount, result.RejectedListingCount });
            ShopObservation shop = Assert.Single(result.Shops);
            Assert.Matches("^[0-9a-f]{32}$", shop.ObservationId);
            // The observation time is that of the segment that completed the list, and the layout
            // name comes from the 53-byte item size.
            Assert.Equal(new object[] { sha, "tcp1", Client + ">" + server, Ms(350), 2000001u, 77u, "vending", "V53", "prontera", true, true },
                new object[] { shop.CaptureId, shop.ConnectionId, shop.ConnectionFlow, shop.ObservedAtUtc, shop.VendorAid, shop.ProxyVendorId, shop.ShopType, shop.PacketLayout, shop.MapCandidate, shop.ListingComplete, shop.PacketEvidenceComplete });
            // The name is decoded as written by Str, and the stand at 100 ms is linked to the shop
            // because it has the same aid and map session.
            Assert.Equal(new object[] { "露店テスト", "observed", 150001u, "player", 150, 181, "observed", Ms(100), true, "aid_same_map_session" },
                new object[] { shop.ShopName, shop.ShopNameStatus, shop.VendorGid, shop.ActorKind, shop.X, shop.Y, shop.CoordinateStatus, shop.PositionObservedAtUtc, shop.PositionLinkVerified, shop.PositionLinkReason });
            // With no memory sampler the record stays a reference, held as
            // memory_context_unverified with empty world and map; the outbox test shows the
            // opposite.
            Assert.Equal(new object[] { "reference", "memory_context_unverified", "", "", false, false },
                new object[] { shop.RecordKind, shop.HoldReason, shop.World, shop.Map, shop.ContextVerified, shop.ConnectionVerified });
            ShopItem first = shop.Items[0];
            // The item type byte 4 and the card in the first raw slot come straight from the Item
            // builder.
            Assert.Equal(new object[] { 1201u, 5000u, 2u, 7, (byte)4 }, new object[] { first.ItemId, first.Price, first.Quantity, first.Refine, first.ItemTypeRaw });
            Assert.Equal(new uint[] { 4001, 0, 0, 0 }, first.RawSlots);
            ItemOption option = Assert.Single(first.Options);
            // The option keeps its slot index 2 and the parameter byte 1 that Item writes after
            // the value.
            Assert.Equal(new object[] { 2, (ushort)13, (short)-5, (byte)1 }, new object[] { option.Slot, option.OptionId, option.Value, option.Parameter });
            Assert.Equal(new object[] { 2, 501u, 30u, 0 }, new object[] { shop.Items.Count, shop.Items[1].ItemId, shop.Items[1].Quantity, shop.Items[1].Refine });
        }

        [Fact]
        public void OtherItemLayoutsAndBuyingListDecode()
        {
            // Wide ids that do not fit a ushort (V64), the older 0x0133 list with no proxy id and
            // no options (V22), and a buying list whose entries are 11 bytes: price, count, type
            // and id (B11).
            byte[] stream = Join(
                Var(0x0800, 11u, 12u, Item(64, 470001, 900, 1, 9, 300001)),
                Var(0x0133, 21u, Item(22, 2301, 80, 3, 4)),
                Var(0x0818, 31u, 32u, 100000u, Le(250u, (ushort)40, (byte)3, 1000001u)));
            CaptureParseResult result = PcapngParser.Parse(Capture(stream, "layouts"));

            Assert.Equal(new[] { "V64", "V22", "B11" }, result.Shops.Select(s => s.PacketLayout));
            // The 0x0133 list carries no proxy id, so it comes out null rather than zero.
            Assert.Equal(new uint?[] { 12, null, 32 }, result.Shops.Select(s => s.ProxyVendorId));
            Assert.Equal(new[] { "vending", "vending", "buying" }, result.Shops.Select(s => s.ShopType));
            ShopItem wide = result.Shops[0].Items.Single(), old = result.Shops[1].Items.Single(), buy = result.Shops[2].Items.Single();
            Assert.Equal(new object[] { 470001u, 9, 300001u }, new object[] { wide.ItemId, wide.Refine, wide.RawSlots[0] });
            Assert.Equal(new object[] { 2301u, 80u, 3u, 4, 0 }, new object[] { old.ItemId, old.Price, old.Quantity, old.Refine, old.Options.Count });
            // Buying entries have no refine, slots or options, so these stay null and empty.
            Assert.Equal(new object[] { 1000001u, 250u, 40u, (byte)3, null, 0, 0 },
                new object[] { buy.ItemId, buy.Price, buy.Quantity, buy.ItemTypeRaw, buy.Refine, buy.RawSlots.Length, buy.Options.Count });
        }

        [Fact]
        public void DuplicatedAndReorderedSegmentsReadAsCleanOnes()
        {
            // The second list repeats the vendor in the 47-byte layout, which the assert on V47
            // checks was decoded.
            byte[] stream = Join(MapMove("izlude"), Stand(5, 6, 40, 50), Board(5, "テスト"), VendingList(5), VendingList(5, 47));
            string clean = File("clean.pcapng"), messy = File("messy.pcapng");
            new PcapngWriter().Send(Server, Client, 1, stream, 40, T0).Save(clean);
            // Every 40-byte piece twice (pktmon records a packet at several components), pairs
            // swapped, and retransmissions inside one piece and across two.
            PcapngWriter writer = new PcapngWriter();
            int n = 0;
            for (int i = 0; i < stream.Length; i += 80)
            {
                // Each 80-byte pair is written as second piece, first, second, first, so every
                // piece appears twice and out of order; the Where drops offsets past the end.
                foreach (int at in new[] { i + 40, i, i + 40, i }.Where(at => at < stream.Length))
                    writer.Tcp(Server, Client, 1 + (uint)at, stream.Skip(at).Take(40).ToArray(), Ms(n++));
            }
            // Sequence 51 resends bytes 50 to 69, inside one 40-byte piece, and sequence 21
            // resends bytes 20 to 59, across two pieces, both a second later.
            writer.Tcp(Server, Client, 51, stream.Skip(50).Take(20).ToArray(), T0.AddSeconds(1))
                .Tcp(Server, Client, 21, stream.Skip(20).Take(40).ToArray(), T0.AddSeconds(1)).Save(messy);

            string expected = Normalized(PcapngParser.Parse(clean));
            Assert.Contains("\"PacketLayout\":\"V47\"", expected);
            // The messy file must give exactly the clean result, including the rejected count.
            Assert.Equal(expected, Normalized(PcapngParser.Parse(messy)));
        }

        /// <summary>
        /// Mutates the result in place; the rejected count is prefixed so a difference there also
        /// fails the comparison.
        /// </summary>
        private static string Normalized(CaptureParseResult result)
        {
            // Ids follow from the file's hash and times from the segments: left out.
            foreach (ShopObservation shop in result.Shops)
            {
                shop.ObservationId = shop.CaptureId = shop.ProxyEpochId = null;
                shop.ObservedAtUtc = default(DateTime);
                shop.PositionObservedAtUtc = null;
            }
            return result.RejectedListingCount + new JavaScriptSerializer().Serialize(result.Shops);
        }

        [Fact]
        public void GapInsideListRejectsItAndLeavesLaterEvidenceIncomplete()
        {
            byte[] first = Join(MapMove("geffen"), Stand(2, 3, 4, 5), Board(1, "一"), VendingList(1)), second = Join(Board(2, "二"), VendingList(2));
            // The map move, stand and board take 22+108+86 = 216 bytes, so the cut falls 30 bytes
            // into the first list, and the next segment skips 20 bytes.
            int cut = 22 + 108 + 86 + 30;
            string path = new PcapngWriter()
                .Tcp(Server, Client, 1, first.Take(cut).ToArray(), T0)
                .Tcp(Server, Client, 1 + (uint)cut + 20, Join(first.Skip(cut + 20).ToArray(), second), Ms(10))
                .Save(File("gap.pcapng"));
            CaptureParseResult result = PcapngParser.Parse(path);

            // Only the list that the gap cuts is rejected; the second board and list still parse.
            Assert.Equal(1, result.RejectedListingCount);
            ShopObservation shop = result.Shops.Single(s => s.RecordKind != "position");
            // The gap lies between the stand and the second list, so that shop is held as
            // incomplete evidence and its position link is refused.
            Assert.Equal(new object[] { 2u, "二", "geffen", false, "packet_evidence_incomplete", false, "packet_gap_between" },
                new object[] { shop.VendorAid, shop.ShopName, shop.MapCandidate, shop.PacketEvidenceComplete, shop.HoldReason, shop.PositionLinkVerified, shop.PositionLinkReason });
        }

        [Fact]
        public void UnknownPacketBetweenKnownOnesDoesNotHideTheNext()
        {
            // The unknown packet holds bytes that look like a board, a board removal and a list.
            byte[] stream = Join(MapMove("payon"), Board(8, "名"), Le((ushort)0x0b2f, new byte[] { 0x31, 0x01, 0x32, 0x01, 0, 8 }), VendingList(8));
            string path = Capture(stream, "unknown");

            ShopObservation shop = Assert.Single(PcapngParser.Parse(path).Shops);
            Assert.Equal(new object[] { "名", 2 }, new object[] { shop.ShopName, shop.Items.Count });
            List<object> diagnostics = new List<object>();
            PcapngParser.ReadDiscoveryMaps(path, diagnostics);
            // The three counted packets are the map move, the board and the list; the unknown one
            // is counted and its id listed in hex.
            Assert.Equal("[{\"connection\":1,\"packets\":3,\"gaps\":0,\"unknown_skipped\":1,\"unknown_ids\":[\"0x0b2f\"],\"map_moves\":1}]",
                new JavaScriptSerializer().Serialize(diagnostics));
        }

        [Fact]
        public void BoardWithoutListGivesPositionRecord()
        {
            // A board without a list still places the shop; 0x0814 makes it a buying board.
            byte[] stream = Join(Stand(3, 4, 100, 200), Board(3, "買取中", 0x0814));
            ShopObservation shop = Assert.Single(PcapngParser.Parse(Capture(stream, "board")).Shops);

            // With no list the record is a position record held as listing_not_observed, but the
            // stand link is verified.
            Assert.Equal(new object[] { "position", "buying", "買取中", 100, 200, true, false, 0, "listing_not_observed" },
                new object[] { shop.RecordKind, shop.ShopType, shop.ShopName, shop.X, shop.Y, shop.PositionLinkVerified, shop.ListingComplete, shop.Items.Count, shop.HoldReason });
        }

        [Fact]
        public void MapMovesGiveDiscoveryEventsWithFlows()
        {
            // A big-endian section with nanosecond timestamps and two connections.
            const string other = "192.168.0.2:50002", otherServer = "10.0.0.2:4500";
            // Nine digits means nanosecond timestamps, so the one extra tick on each time survives
            // the round trip.
            string path = new PcapngWriter(true, 9)
                .Tcp(Server, Client, 1, MapMove("prontera"), T0.AddTicks(20000001))
                .Tcp(otherServer, other, 1, MapMove("izlude", 0x0092), T0.AddTicks(10000001))
                .Tcp(otherServer, other, 29, MapMove("geffen", 0x0ac7), T0.AddTicks(30000001))
                .Save(File("maps.pcapng"));
            List<object> diagnostics = new List<object>();
            List<DiscoveryMapEvent> events = PcapngParser.ReadDiscoveryMaps(path, diagnostics);

            // Events come in time order across connections, not in the order their blocks were
            // written.
            Assert.Equal(new[] { "izlude", "prontera", "geffen" }, events.Select(e => e.Name));
            Assert.Equal(new[] { other + ">" + otherServer, Flow, other + ">" + otherServer }, events.Select(e => e.Flow));
            Assert.Equal(new[] { 1, 2, 3 }.Select(s => T0.AddTicks(s * 10000000 + 1)), events.Select(e => e.AtUtc));
            // The diagnostics hold one entry per connection.
            Assert.Equal(2, diagnostics.Count);
        }

        [Fact]
        public void CutOrForeignFileThrows()
        {
            byte[] whole = System.IO.File.ReadAllBytes(new PcapngWriter().Tcp(Server, Client, 1, MapMove("payon"), T0).Save(File("cut.pcapng")));
            // Dropping the last 10 bytes leaves a block shorter than its length field says.
            System.IO.File.WriteAllBytes(File("cut.pcapng"), whole.Take(whole.Length - 10).ToArray());
            System.IO.File.WriteAllText(File("text.pcapng"), "not a capture at all");

            Assert.Equal("pcapng_truncated", Assert.Throws<InvalidDataException>(() => PcapngParser.Parse(File("cut.pcapng"))).Message);
            // Both failures are InvalidDataException, and only the message tells them apart.
            Assert.Equal("pcapng_invalid", Assert.Throws<InvalidDataException>(() => PcapngParser.ReadDiscoveryMaps(File("text.pcapng"), new List<object>())).Message);
        }

        [Fact]
        public void ParsedCaptureIsLinkedAndSavedToTheOutbox()
        {
            // The sampler matches a journal to its session by folder name, which must equal
            // SessionId.
            string session = Path.Combine(data.Folder, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(session);
            byte[] stream = Join(Stand(9, 10, 60, 70), Board(9, "本日開店"), VendingList(9));
            // The stand and board take 108+86 = 194 bytes, so the list arrives alone at 300 ms and
            // sequence 195.
            string capture = new PcapngWriter()
                .Tcp(Server, Client, 1, stream.Take(194).ToArray(), Ms(100))
                .Tcp(Server, Client, 195, stream.Skip(194).ToArray(), Ms(300))
                .Save(Path.Combine(session, "ro_capture.pcapng"));
            // The samples at 50, 250 and 450 ms bracket the capture, and each names the capture's
            // own flow, so the sampler can confirm world, map and connection.
            System.IO.File.WriteAllText(Path.Combine(session, "memory-samples.json"), new JavaScriptSerializer().Serialize(new MemorySampler.Journal
            {
                SessionId = Path.GetFileName(session),
                Samples = new[] { 50, 250, 450 }.Select(ms => new MemorySampler.RecordedSample
                {
                    AtUtc = Ms(ms), Pid = 4321, StartTicks = 99, World = "Breidablik", Map = "prontera", Flows = new[] { Flow }
                }).ToArray()
            }));

            // As MainForm.BeginCaptureProcessing does it.
            MemorySampler sampler = new MemorySampler();
            sampler.ImportJournal(session);
            CaptureParseResult result = PcapngParser.Parse(capture);
            sampler.Apply(result);
            // The result must be applied before saving, or the record would keep the reference
            // kind seen in the first test.
            OutboxWriteResult saved = LocalOutbox.Save(result);

            Assert.Equal(new object[] { 1, 1, 0 }, new object[] { saved.ObservationCount, saved.BatchCount, saved.OversizeObservationCount });
            string file = Assert.Single(Directory.GetFiles(Path.Combine(data.Folder, "RoShopWatcher", "outbox")));
            // Batch files are named by capture id and a three-digit batch number.
            Assert.StartsWith("pending-" + result.CaptureId + "-001-", Path.GetFileName(file));
            var record = (Dictionary<string, object>)((System.Collections.ArrayList)new JavaScriptSerializer()
                .Deserialize<Dictionary<string, object>>(System.IO.File.ReadAllText(file))["observations"])[0];
            // The applied context turns the record normal with no hold reason, and keys are
            // written in snake case.
            Assert.Equal(new object[] { "normal", null, "Breidablik", "prontera", "本日開店", 60, 70, true },
                new object[] { record["record_kind"], record["hold_reason"], record["world"], record["map"], record["shop_name"], record["x"], record["y"], record["connection_verified"] });
        }
    }
}
