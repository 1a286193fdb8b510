// PLACEHOLDER: replaced by the real PcapngParser (issue 4).
using System;
using System.Collections.Generic;
namespace RoShopWatcher.Client
{
    internal static class PcapngParser
    {
        public static CaptureParseResult Parse(string path) { throw new NotImplementedException(); }
        public static List<DiscoveryMapEvent> ReadDiscoveryMaps(string path, List<object> diagnostics) { throw new NotImplementedException(); }
    }
}
