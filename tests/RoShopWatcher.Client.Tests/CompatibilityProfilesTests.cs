using System.IO;
using Xunit;

namespace RoShopWatcher.Client.Tests
{
    public class CompatibilityProfilesTests
    {
        [Fact]
        public void RvaAcceptsUpToEightHexDigits()
        {
            Assert.Equal(0xFFFFFFFFL, CompatibilityProfiles.Rva("0xFFFFFFFF"));
            Assert.Throws<InvalidDataException>(() => CompatibilityProfiles.Rva("0x100000000"));
            Assert.Throws<InvalidDataException>(() => CompatibilityProfiles.Rva("1234"));
        }
    }
}
