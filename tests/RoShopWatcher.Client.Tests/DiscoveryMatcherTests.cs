using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace RoShopWatcher.Client.Tests
{
    public class DiscoveryMatcherTests
    {
        private static readonly DateTime T0 = new DateTime(2024, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        private static DiscoveryMapEvent Move(string name, double at)
        {
            return new DiscoveryMapEvent { Name = name, Flow = "ro", AtUtc = T0.AddSeconds(at) };
        }

        /// <summary>
        /// A frame from `from` to `to` seconds on `flow`; values[i] is the name read at position i + 1
        /// (null: not read).
        /// </summary>
        private static DiscoveryFrame Frame(double from, double to, string flow, params string[] values)
        {
            var read = new Dictionary<long, string>();
            for (var i = 0; i < values.Length; i++) if (values[i] != null) read[i + 1] = values[i];
            return new DiscoveryFrame { Began = T0.AddSeconds(from), Ended = T0.AddSeconds(to), Values = read, Flows = new HashSet<string> { flow } };
        }

        [Fact]
        public void AgreementUnderTwoMapsMakesACandidateAndOneContradictionRulesAPositionOut()
        {
            var events = new List<DiscoveryMapEvent> { Move("prontera", 0), Move("prontera", 0.2), Move("geffen", 5), Move("prontera", 10) };
            var frames = new List<DiscoveryFrame>
            {
                // Only the last frame to end inside a window counts, so the first one's izlude is ignored.
                Frame(0.1, 1, "ro", "izlude"), Frame(0.1, 4, "ro", "prontera", "prontera", "prontera"),
                Frame(5.1, 9, "ro", "geffen", "geffen", "prontera"),
                Frame(10.1, 14, "ro", "prontera", "geffen"),
            };
            var result = DiscoveryMatcher.Match(events, frames);
            // 2 agreed under both maps and is still out for its one contradiction, as is 3.
            Assert.Equal(new long[] { 1 }, result.Candidates);
            Assert.Null(result.FailureReason);
            Assert.Equal(new[] { "prontera", "geffen" }, result.Maps);
            Assert.Equal("prontera", result.CurrentMap);
        }

        [Fact]
        public void FailureReasonsComeInTheirOrder()
        {
            Func<List<DiscoveryMapEvent>, List<DiscoveryFrame>, string> reason = (events, frames) => DiscoveryMatcher.Match(events, frames).FailureReason;
            var twoMaps = new List<DiscoveryMapEvent> { Move("prontera", 0), Move("geffen", 5) };
            Assert.StartsWith("異なる2種類のマップ", reason(new List<DiscoveryMapEvent> { Move("prontera", 0), Move("prontera", 5) },
                new List<DiscoveryFrame> { Frame(0.1, 4, "ro", "prontera"), Frame(5.1, 9, "ro", "prontera") }));
            // Frames of another connection confirm no notification.
            Assert.StartsWith("通知元が選択したROの接続", reason(twoMaps,
                new List<DiscoveryFrame> { Frame(0.1, 4, "other", "prontera"), Frame(5.1, 9, "other", "geffen") }));
            Assert.StartsWith("候補のメモリ値にパケットのマップ名と一致しない", reason(twoMaps.Concat(new[] { Move("prontera", 10) }).ToList(),
                new List<DiscoveryFrame> { Frame(0.1, 4, "ro", "prontera"), Frame(5.1, 9, "ro", "geffen"), Frame(10.1, 14, "ro", "geffen") }));
            // A frame that ends after the 10-second window is not compared, so only prontera agreed.
            Assert.StartsWith("異なる2マップでの有効な一致が不足", reason(twoMaps,
                new List<DiscoveryFrame> { Frame(0.1, 4, "ro", "prontera"), Frame(5.1, 15.5, "ro", "geffen") }));
        }
    }
}
