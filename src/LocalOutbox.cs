using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace RoShopWatcher.Client
{
    internal static class LocalOutbox
    {
        private const int MaximumObservationsPerFile = 100;
        internal const int MaximumBytesPerFile = 5 * 1024 * 1024;
        private const int MaximumOversizeJsonLength = 64 * 1024 * 1024;
        private const string SizingSubmissionId = "00000000000000000000000000000000";

        public static string DefaultDirectory
        {
            get { return Path.Combine(AppPaths.DefaultDataRoot, "outbox"); }
        }

        /// <summary>
        /// Writes every batch as its own file and keeps the listings that are too large for any
        /// file apart. Files already written in this call are removed if a later one fails.
        /// </summary>
        public static OutboxWriteResult Save(CaptureParseResult parsed)
        {
            if (parsed == null) throw new ArgumentNullException("parsed");
            string directory = Path.GetFullPath(DefaultDirectory);
            Directory.CreateDirectory(directory);
            List<Dictionary<string, object>> records = parsed.Shops.Select(ToRecord).ToList();
            List<List<Dictionary<string, object>>> batches = new List<List<Dictionary<string, object>>>();
            List<Dictionary<string, object>> oversizeRecords = new List<Dictionary<string, object>>();
            List<Dictionary<string, object>> currentBatch = new List<Dictionary<string, object>>();
            foreach (Dictionary<string, object> record in records)
            {
                // A sizing id of the same length as a real one (32 hex characters, Guid "N"
                // format) makes the measured size match the final file. Sizing allows the 64 MiB
                // of oversize files, so a result well over the cap is measured rather than
                // thrown.
                int singleSize = JsonBytes(CreateEnvelope(parsed, new[] { record }, SizingSubmissionId), MaximumOversizeJsonLength).Length;
                if (singleSize > MaximumBytesPerFile)
                {
                    // Closes the open batch first so the batch files keep the order in which the
                    // listings came.
                    if (currentBatch.Count > 0)
                    {
                        batches.Add(currentBatch);
                        currentBatch = new List<Dictionary<string, object>>();
                    }
                    oversizeRecords.Add(record);
                    continue;
                }
                List<Dictionary<string, object>> candidateRecords = new List<Dictionary<string, object>>(currentBatch) { record };
                // Greedy packing. When adding a listing would pass 100 listings or 5 MiB, the open
                // batch is closed and the listing starts a new one. A single listing already fits,
                // so a new batch is never empty or too big.
                if (candidateRecords.Count > MaximumObservationsPerFile ||
                    JsonBytes(CreateEnvelope(parsed, candidateRecords, SizingSubmissionId), MaximumOversizeJsonLength).Length > MaximumBytesPerFile)
                {
                    batches.Add(currentBatch);
                    currentBatch = new List<Dictionary<string, object>> { record };
                    continue;
                }
                currentBatch = candidateRecords;
            }
            if (currentBatch.Count > 0) batches.Add(currentBatch);

            OutboxWriteResult result = new OutboxWriteResult
            {
                ObservationCount = records.Count,
                BatchCount = batches.Count,
                OversizeObservationCount = oversizeRecords.Count,
                DirectoryPath = directory,
                FilePaths = new List<string>(),
            };
            // ファイル名は捕捉ID＋連番＋送信ID。既存ファイルは上書きしない。
            List<Tuple<string, byte[]>> files = new List<Tuple<string, byte[]>>();
            for (int index = 0; index < batches.Count; index++)
            {
                // The id is built only from the capture id, the position and the listing ids.
                // Saving the same capture again gives the same names and bytes.
                string submissionId = StableSubmissionId(parsed.CaptureId, index, batches[index]);
                byte[] body = JsonBytes(CreateEnvelope(parsed, batches[index], submissionId));
                // This re-checks the size with the real id. It has the same length as the sizing
                // id, so the size measured above holds.
                if (body.Length > MaximumBytesPerFile)
                    throw new InvalidDataException("JSONファイルが5 MiB上限を超えました。");
                string name = "pending-" + parsed.CaptureId + "-" +
                    (index + 1).ToString("D3", CultureInfo.InvariantCulture) + "-" + submissionId + ".json";
                files.Add(Tuple.Create(Path.Combine(directory, name), body));
            }
            // Oversize files carry on the numbering after the batches. For example, 3 batches and
            // 2 oversize listings give pending-…-001 to 003, then oversize-…-004 and 005. The ids
            // stay distinct from the batch ids.
            for (int index = 0; index < oversizeRecords.Count; index++)
            {
                List<Dictionary<string, object>> singleRecord = new List<Dictionary<string, object>> { oversizeRecords[index] };
                string submissionId = StableSubmissionId(
                    parsed.CaptureId, batches.Count + index, singleRecord);
                Dictionary<string, object> envelope = CreateEnvelope(parsed, singleRecord, submissionId);
                envelope["sendable"] = false;
                envelope["requires_manual_resize"] = true;
                string name = "oversize-" + parsed.CaptureId + "-" +
                    (batches.Count + index + 1).ToString("D3", CultureInfo.InvariantCulture) + "-" + submissionId + ".json";
                // These files may be up to 64 MiB of JSON. They are marked as not sendable.
                files.Add(Tuple.Create(Path.Combine(directory, name), JsonBytes(envelope, MaximumOversizeJsonLength)));
            }
            result.FilePaths = files.Select(entry => entry.Item1).ToList();

            List<string> created = new List<string>();
            try
            {
                foreach (Tuple<string, byte[]> file in files)
                {
                    // An identical file from an earlier save counts as done and adds to
                    // TotalBytes. A different file with the same name stops the save.
                    if (File.Exists(file.Item1))
                    {
                        byte[] existing = File.ReadAllBytes(file.Item1);
                        if (!existing.SequenceEqual(file.Item2))
                            throw new InvalidDataException(
                                "同じ捕捉IDの未送信JSONが既にあり内容が異なるため、上書きしませんでした。");
                        result.TotalBytes += file.Item2.Length;
                        continue;
                    }
                    // Writing to a .tmp file first means a final name never holds a partial file.
                    // File.Move fails if the target appeared in the meantime.
                    string temporaryPath = file.Item1 + ".tmp";
                    try
                    {
                        File.WriteAllBytes(temporaryPath, file.Item2);
                        File.Move(temporaryPath, file.Item1);
                        created.Add(file.Item1);
                    }
                    finally
                    {
                        if (File.Exists(temporaryPath)) File.Delete(temporaryPath);
                    }
                    result.TotalBytes += file.Item2.Length;
                }
            }
            catch
            {
                // Only files created by this call are removed. Matching files that already existed
                // stay. Delete errors are ignored so the first exception is the one rethrown.
                foreach (string path in created)
                {
                    try { File.Delete(path); }
                    catch (IOException) { }
                    catch (UnauthorizedAccessException) { }
                }
                throw;
            }
            return result;
        }

        private static Dictionary<string, object> CreateEnvelope(
            CaptureParseResult parsed,
            IList<Dictionary<string, object>> records,
            string submissionId = "pending")
        {
            return new Dictionary<string, object>
            {
                { "schema", "roshopwatcher.observations.v1" },
                { "submission_id", submissionId },
                { "capture_id", parsed.CaptureId },
                { "observations", records },
            };
        }

        private static string StableSubmissionId(string captureId, int batchIndex, IList<Dictionary<string, object>> records)
        {
            // The listing ids are joined in batch order, so the same listings in another order
            // give a different id.
            string observationSignature = string.Join(",", records.Select(
                record => Convert.ToString(record["observation_id"], CultureInfo.InvariantCulture)).ToArray());
            string signature = captureId + ":" + batchIndex.ToString(CultureInfo.InvariantCulture) + ":" + observationSignature;
            using (SHA256 sha = SHA256.Create())
            {
                // The first 16 bytes of the SHA-256 hash become a Guid, printed as 32 hex digits.
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(signature));
                byte[] id = new byte[16];
                Buffer.BlockCopy(hash, 0, id, 0, id.Length);
                return new Guid(id).ToString("N");
            }
        }

        private static Dictionary<string, object> ToRecord(ShopObservation shop)
        {
            List<Dictionary<string, object>> items = new List<Dictionary<string, object>>();
            foreach (ShopItem item in shop.Items)
            {
                List<Dictionary<string, object>> options = new List<Dictionary<string, object>>();
                foreach (ItemOption option in item.Options)
                {
                    options.Add(new Dictionary<string, object>
                    {
                        { "slot", option.Slot },
                        { "option_id", option.OptionId },
                        { "value", option.Value },
                        { "parameter", option.Parameter },
                    });
                }
                items.Add(new Dictionary<string, object>
                {
                    { "item_id", item.ItemId },
                    { "price", item.Price },
                    { "quantity", item.Quantity },
                    { "refine", item.Refine },
                    { "raw_slots", item.RawSlots.Length == 4 && (item.RawSlots[0] == 254u || item.RawSlots[0] == 255u || item.RawSlots[0] == 256u) ? new uint[] { item.RawSlots[0], 0u, 0u, 0u } : item.RawSlots },
                    { "item_type_raw", item.ItemTypeRaw },
                    { "options", options },
                });
            }
            return new Dictionary<string, object>
            {
                { "observation_id", shop.ObservationId },
                { "observed_at_utc", shop.ObservedAtUtc.ToString("yyyy-MM-dd'T'HH:mm:ss.ffffff'Z'", CultureInfo.InvariantCulture) },
                { "actor_kind", shop.ActorKind },
                { "context_verified", shop.ContextVerified },
                { "proxy_epoch_id", shop.ProxyEpochId },
                { "aid", shop.VendorAid },
                { "gid", shop.VendorGid },
                { "proxy_vendor_id", shop.ProxyVendorId },
                { "world", NullIfEmpty(shop.World) },
                { "map", NullIfEmpty(shop.Map) },
                { "map_candidate_unverified", NullIfEmpty(shop.MapCandidate) },
                { "shop_type", shop.ShopType },
                { "shop_name", shop.ShopName },
                { "shop_name_status", shop.ShopNameStatus },
                { "x", shop.X },
                { "y", shop.Y },
                { "coordinate_status", shop.CoordinateStatus },
                { "listing_complete", shop.ListingComplete },
                { "connection_verified", shop.ConnectionVerified },
                { "position_link_verified", shop.PositionLinkVerified },
                { "record_kind", shop.RecordKind },
                { "hold_reason", shop.HoldReason },
                { "packet_layout", shop.PacketLayout },
                { "items", items },
            };
        }

        private static object NullIfEmpty(string value)
        {
            // Null and empty both come out as JSON null.
            return String.IsNullOrEmpty(value) ? null : value;
        }

        private static byte[] JsonBytes(object value, int maximumLength = 5 * 1024 * 1024 + 1024)
        {
            // MaxJsonLength counts characters, and Serialize throws when the result is longer.
            JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = maximumLength };
            // UTF-8 without a BOM, so the length is the file size and the compare against existing
            // files is byte-for-byte.
            return new UTF8Encoding(false).GetBytes(serializer.Serialize(value));
        }
    }
}
