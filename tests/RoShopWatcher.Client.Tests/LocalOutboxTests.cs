/*
 * Tests how LocalOutbox.Save splits a parsed capture into files: regular batches of at most 100
 * listings under a byte cap, each oversize listing in a file of its own, and a repeat save that
 * reproduces the same files. Capture builds the listings, Scratch covers the data folders, and
 * Listings counts the observations in a saved file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using Xunit;

namespace RoShopWatcher.Client.Tests
{
    public class LocalOutboxTests
    {
        private static CaptureParseResult Capture(int before, bool oversize, int after)
        {
            var parsed = new CaptureParseResult { CaptureId = Guid.NewGuid().ToString("N") };
            // Regular listings are numbered o0 upward across both runs; with oversize set, the big
            // listing goes in between the two runs, just before listing number before.
            for (var i = 0; i < before + after; i++)
            {
                // 1,800,000 three-byte characters make a listing of about 5.4 MB, over the 5 MiB cap.
                if (oversize && i == before) parsed.Shops.Add(new ShopObservation { ObservationId = "big", ShopName = new string('露', 1800000) });
                var shop = new ShopObservation { ObservationId = "o" + i, ShopName = "店" + i };
                shop.Items.Add(new ShopItem { ItemId = 501, Price = 10, Quantity = 1, RawSlots = new uint[4] });
                parsed.Shops.Add(shop);
            }
            return parsed;
        }

        private static ScratchFiles Scratch()
        {
            return new ScratchFiles(new[] { AppPaths.DefaultDataRoot, LocalOutbox.DefaultDirectory });
        }

        private static int Listings(string path)
        {
            // Counts the entries of the observations array in the file's top-level JSON object.
            return ((System.Collections.ICollection)new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(path))["observations"]).Count;
        }

        [Fact]
        public void SaveKeepsBatchesAtOneHundredAndAnOversizeListingInItsOwnFile()
        {
            using (var scratch = Scratch())
            {
                // 50 listings, then the oversize one, then 101 more.
                var parsed = Capture(50, true, 101);
                var saved = LocalOutbox.Save(parsed);
                scratch.Created.AddRange(saved.FilePaths);
                // The oversize listing closes the open batch, so the order of the listings holds.
                Assert.Equal(new[] { "pending-001", "pending-002", "pending-003", "oversize-004" },
                    saved.FilePaths.Select(p => Path.GetFileName(p).Split('-')).Select(n => n[0] + "-" + n[2]));
                // Names are split at '-' and only the first and third parts are compared, and the
                // numbering runs on across pending and oversize files. The 50 listings before the
                // oversize one make batch 1, and the 101 after make one batch of 100 and one of 1.
                Assert.Equal(new[] { 50, 100, 1 }, saved.FilePaths.Take(3).Select(Listings));
                // BatchCount counts only the three pending files.
                Assert.Equal(3, saved.BatchCount);
                Assert.Equal(1, saved.OversizeObservationCount);
                var oversize = File.ReadAllText(saved.FilePaths[3]);
                // The oversize file keeps the whole listing and marks it as not sendable.
                Assert.True(oversize.Length > 1800000 && oversize.Contains("\"sendable\":false"));
            }
        }

        [Fact]
        public void SaveMeasuresListingsWhoseJsonRunsMegabytesPastTheCap()
        {
            using (var scratch = Scratch())
            {
                // Two listings of 3,000,000 characters overfill one batch together, and one of
                // 8,000,000 is an oversize file of its own.
                var parsed = new CaptureParseResult { CaptureId = Guid.NewGuid().ToString("N") };
                foreach (var length in new[] { 3000000, 3000000, 8000000 })
                    parsed.Shops.Add(new ShopObservation { ObservationId = "o" + parsed.Shops.Count, ShopName = new string('a', length) });
                var saved = LocalOutbox.Save(parsed);
                scratch.Created.AddRange(saved.FilePaths);
                // Each 3,000,000-character listing fits on its own, but two together pass the cap,
                // so each gets its own batch; the 8,000,000-character one goes to an oversize
                // file.
                Assert.Equal(new[] { "pending-001", "pending-002", "oversize-003" },
                    saved.FilePaths.Select(p => Path.GetFileName(p).Split('-')).Select(n => n[0] + "-" + n[2]));
            }
        }

        [Fact]
        public void SaveTwiceGivesTheSameFilesAndADifferentFileUnderTheNameIsRefused()
        {
            using (var scratch = Scratch())
            {
                // 101 listings give two batch files, one of 100 and one of 1.
                var parsed = Capture(101, false, 0);
                var first = LocalOutbox.Save(parsed);
                scratch.Created.AddRange(first.FilePaths);
                var bytes = first.FilePaths.Select(File.ReadAllBytes).ToList();
                var second = LocalOutbox.Save(parsed);
                // Saving the same capture again gives the same paths, bytes and total size, so the
                // names and content depend only on the capture.
                Assert.Equal(first.FilePaths, second.FilePaths);
                Assert.Equal(bytes, second.FilePaths.Select(File.ReadAllBytes));
                Assert.Equal(first.TotalBytes, second.TotalBytes);
                // The first file is written again, the second differs: the save stops and takes back
                // the file it wrote.
                File.Delete(first.FilePaths[0]);
                File.WriteAllText(first.FilePaths[1], "{}");
                // Save throws on the second file because it differs; the checks below show that
                // the first file was removed again and the second left as it was found.
                Assert.Throws<InvalidDataException>(() => LocalOutbox.Save(parsed));
                Assert.False(File.Exists(first.FilePaths[0]));
                Assert.Equal("{}", File.ReadAllText(first.FilePaths[1]));
            }
        }
    }
}
