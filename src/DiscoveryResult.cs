/*
 * Declares plain data holders with public fields and no logic: timed flow samples, named map
 * events, frames mapping long keys to string values, and a result grouping candidates, maps, an
 * event count and text fields.
 */
using System;
using System.Collections.Generic;

namespace RoShopWatcher.Client
{
    internal sealed class DiscoveryFlowSample
    {
        public DateTime Began;
        public DateTime Ended;
        public HashSet<string> Flows;
    }

    internal sealed class DiscoveryMapEvent
    {
        public string Name;
        public string Flow;
        public DateTime AtUtc;
    }

    internal sealed class DiscoveryFrame
    {
        public DateTime Began;
        public DateTime Ended;
        public int TotalCandidates;
        public bool OwnershipStable;
        /// <summary>
        /// No constructor creates these collections, so they stay null until set.
        /// </summary>
        public Dictionary<long, string> Values;
        public HashSet<string> Flows;
    }

    internal sealed class DiscoveryResult
    {
        public List<long> Candidates;
        public List<string> Maps;
        public int Events;

        public string CurrentMap;
        public string DiagnosticPath;
        public string FailureReason;
    }
}
