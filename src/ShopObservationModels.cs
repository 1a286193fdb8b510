/*
 * Plain data holders for capture parsing and outbox writing: CaptureParseResult groups
 * ShopObservation records, each holding ShopItem entries with their ItemOption values, and
 * OutboxWriteResult reports counts and file paths from a write. The only logic is default
 * initialization in the constructors.
 */
using System;
using System.Collections.Generic;

namespace RoShopWatcher.Client
{
    internal sealed class CaptureParseResult
    {
        public string CaptureId { get; set; }
        public int FrameCount { get; set; }
        public int TcpStreamCount { get; set; }
        public int RejectedListingCount { get; set; }
        /// <summary>
        /// Assigned once in the constructor and privately settable, so the list is never null;
        /// callers add to it rather than replace it.
        /// </summary>
        public List<ShopObservation> Shops { get; private set; }

        public CaptureParseResult()
        {
            Shops = new List<ShopObservation>();
        }
    }

    internal sealed class ShopObservation
    {
        public string ObservationId { get; set; }
        public string CaptureId { get; set; }
        public string ConnectionId { get; set; }
        public string ConnectionFlow { get; set; }
        public bool ContextVerified { get; set; }
        public bool PacketEvidenceComplete { get; set; }
        public string ActorKind { get; set; }
        /// <summary>
        /// Nullable values here and on X, Y and PositionObservedAtUtc stay null when unknown
        /// instead of defaulting to zero.
        /// </summary>
        public uint? VendorAid { get; set; }
        public uint? VendorGid { get; set; }
        public uint? ProxyVendorId { get; set; }
        public string ProxyEpochId { get; set; }
        public string World { get; set; }
        public string Map { get; set; }
        public string MapCandidate { get; set; }
        public string ShopType { get; set; }
        public string ShopName { get; set; }
        public string ShopNameStatus { get; set; }
        public int? X { get; set; }
        public int? Y { get; set; }
        public string CoordinateStatus { get; set; }
        public DateTime ObservedAtUtc { get; set; }
        public DateTime? PositionObservedAtUtc { get; set; }
        public bool ListingComplete { get; set; }
        public bool ConnectionVerified { get; set; }
        public bool PositionLinkVerified { get; set; }
        public string PositionLinkReason { get; set; }
        public string RecordKind { get; set; }
        public string HoldReason { get; set; }
        public string PacketLayout { get; set; }
        public List<ShopItem> Items { get; private set; }

        /// <summary>
        /// World, Map and ShopName start as empty strings; every other string property starts as
        /// null.
        /// </summary>
        public ShopObservation()
        {
            Items = new List<ShopItem>();
            World = string.Empty;
            Map = string.Empty;
            ShopName = string.Empty;
        }
    }

    internal sealed class ShopItem
    {
        public uint ItemId { get; set; }
        public uint Price { get; set; }
        public uint Quantity { get; set; }
        public int? Refine { get; set; }
        /// <summary>
        /// Starts as an empty array so readers can enumerate it at once; unlike Items, Options has
        /// a public setter and can be replaced.
        /// </summary>
        public uint[] RawSlots { get; set; }
        public byte ItemTypeRaw { get; set; }
        public List<ItemOption> Options { get; set; }

        public ShopItem()
        {
            RawSlots = new uint[0];
            Options = new List<ItemOption>();
        }
    }

    internal sealed class ItemOption
    {
        public int Slot { get; set; }
        public ushort OptionId { get; set; }
        public short Value { get; set; }
        public byte Parameter { get; set; }
    }

    internal sealed class OutboxWriteResult
    {
        public int ObservationCount { get; set; }
        public int BatchCount { get; set; }
        public int OversizeObservationCount { get; set; }
        public long TotalBytes { get; set; }
        public string DirectoryPath { get; set; }
        /// <summary>
        /// The empty constructor leaves FilePaths null until a caller assigns it.
        /// </summary>
        public List<string> FilePaths { get; set; }

        public OutboxWriteResult()
        {
        }
    }
}
