/*
 * Tests the compatibility profile rules: how an RVA string is parsed, which map and world
 * positions Validate accepts inside an image, and how Load picks a profile file for a given build.
 * Profile builds a profile for a 4096-byte image with the fixed 64-character hash, so the limits
 * below follow from that size.
 */
using System.IO;
using System.Web.Script.Serialization;
using Xunit;

namespace RoShopWatcher.Client.Tests
{
    public class CompatibilityProfilesTests
    {
        private static readonly string Sha = new string('a', 64);

        private static MemoryProfile Profile(string map, params string[] worlds)
        {
            return new MemoryProfile { Sha256 = Sha, ImageSize = 4096, MapRva = map, WorldRvas = worlds };
        }

        [Fact]
        public void RvaAcceptsUpToEightHexDigits()
        {
            // An RVA needs the 0x prefix and at most eight hex digits; the largest, 0xFFFFFFFF,
            // parses to 4294967295, while nine digits or a missing prefix throw.
            Assert.Equal(0xFFFFFFFFL, CompatibilityProfiles.Rva("0xFFFFFFFF"));
            Assert.Throws<InvalidDataException>(() => CompatibilityProfiles.Rva("0x100000000"));
            Assert.Throws<InvalidDataException>(() => CompatibilityProfiles.Rva("1234"));
        }

        [Fact]
        public void ValidateKeepsOneToFourWorldsAndEveryLocationInsideTheImage()
        {
            // 0xFBF is 4031, the last position that leaves 65 bytes inside a 4096-byte image.
            CompatibilityProfiles.Validate(Profile("0xFBF", "0xFBF", "0x0", "0x1", "0x2"));
            // 0xFC0 is 4032, which leaves only 64 bytes, so it is refused here as the map position
            // and on the next line as a world position.
            Assert.Throws<InvalidDataException>(() => CompatibilityProfiles.Validate(Profile("0xFC0", "0x10")));
            Assert.Throws<InvalidDataException>(() => CompatibilityProfiles.Validate(Profile("0x10", "0x10", "0xFC0")));
            // No world, five worlds and a missing map position are each refused.
            Assert.Throws<InvalidDataException>(() => CompatibilityProfiles.Validate(Profile("0x10")));
            Assert.Throws<InvalidDataException>(() => CompatibilityProfiles.Validate(Profile("0x10", "0x1", "0x2", "0x3", "0x4", "0x5")));
            Assert.Throws<InvalidDataException>(() => CompatibilityProfiles.Validate(Profile(null, "0x10")));
        }

        [Fact]
        public void LoadTakesTheOverrideOnlyForItsOwnBuild()
        {
            var path = Path.Combine(CompatibilityProfiles.DirectoryPath, "local-override.json");
            var official = Path.Combine(CompatibilityProfiles.DirectoryPath, "official.json");
            // ScratchFiles covers the profile directory and the two files this test writes for the
            // length of the block.
            using (new ScratchFiles(new[] { CompatibilityProfiles.DirectoryPath }, path, official))
            {
                Directory.CreateDirectory(CompatibilityProfiles.DirectoryPath);
                File.WriteAllText(path, new JavaScriptSerializer().Serialize(Profile("0x20", "0x10")));
                // The hash is requested in upper case and still matches the lower-case hash in the
                // file, so the hash comparison ignores case.
                Assert.Equal("0x20", CompatibilityProfiles.Load(Sha.ToUpperInvariant(), 4096).MapRva);
                // Another build (size or hash) is skipped and, with no other file matching, gives null.
                Assert.Null(CompatibilityProfiles.Load(Sha, 8192));
                Assert.Null(CompatibilityProfiles.Load(new string('b', 64), 4096));
                // A broken file is passed over rather than thrown.
                File.WriteAllText(path, "{");
                Assert.Null(CompatibilityProfiles.Load(Sha, 4096));
                // So are a field of the wrong type and an official file whose base64 is broken.
                File.WriteAllText(path, "{\"Sha256\":\"" + Sha + "\",\"ImageSize\":4096,\"WorldRvas\":\"0x10\",\"MapRva\":\"0x20\"}");
                // With the override unreadable and official.json undecodable, no source is left
                // for the build.
                File.WriteAllText(official, "{\"payload_base64\":\"not base64\",\"signature_base64\":\"not base64\"}");
                Assert.Null(CompatibilityProfiles.Load(Sha, 4096));
            }
        }
    }
}
