/*
 * Finds which numeric keys in sampled value frames hold the current map name by comparing each map
 * notification with the frames recorded just after it. SeedInitialCandidates narrows a first
 * snapshot to keys whose value appears in the embedded list that KnownMapNames reads. Match walks
 * the events in order, decides whether each notification belongs to the selected flow, then checks
 * the last non-empty frame in that event's window. Keys that agree are recorded, and keys that
 * disagree are marked contradicted. A key survives only if it is never contradicted and agrees on
 * at least two events carrying two distinct map names.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RoShopWatcher.Client
{
    internal static class DiscoveryMatcher
    {
        /// <summary>
        /// 初期候補は既知のマップ名が直接一致する値だけに絞る。
        /// </summary>
        internal static void SeedInitialCandidates(Dictionary<long, string> initial, HashSet<string> mapNames, HashSet<long> candidates)
        {
            foreach (var value in initial)
            {
                if (mapNames.Contains(value.Value))
                {
                    candidates.Add(value.Key);
                }
            }
            // The limit is checked after adding, so entries already in candidates also count
            // toward the 4096.
            if (candidates.Count > 4096)
            {
                throw new System.IO.InvalidDataException("初期マップ候補が多すぎます。もう一度確認してください。");
            }
        }

        internal static HashSet<string> KnownMapNames()
        {
            var result = new HashSet<string>(StringComparer.Ordinal);
            // A missing resource yields null, which the next check turns into an exception.
            using (var stream = typeof(DiscoveryMatcher).Assembly.GetManifestResourceStream("RoShopWatcher.Client.discovery-map-ids.txt"))
            {
                if (stream == null)
                {
                    throw new System.IO.InvalidDataException("初期候補用のマップ一覧を読み込めません。");
                }
                using (var reader = new System.IO.StreamReader(stream))
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        // Only empty lines are skipped; other lines are kept untrimmed and
                        // compared ordinally, so case and spacing must match exactly.
                        if (line.Length > 0)
                        {
                            result.Add(line);
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// 通知の直前と直後のサンプルのどちらかが通知のflowを含み、もう一方にも
        /// flowがあれば、通知は選択した接続のものとみなす。
        /// </summary>
        internal static bool OwnsNotification(DiscoveryMapEvent map, List<DiscoveryFlowSample> samples)
        {
            // before is the latest sample ending at or before the notification; after is the
            // earliest sample beginning at or after it.
            var before = samples.Where(s => s.Ended <= map.AtUtc).OrderBy(s => s.Ended).LastOrDefault();
            var after = samples.Where(s => s.Began >= map.AtUtc).OrderBy(s => s.Began).FirstOrDefault();
            // Both samples must lie wholly within 500 ms of the notification: with a notification
            // at 10.000 s, a before sample that began at 9.400 s is rejected.
            if (before == null || after == null || before.Began < map.AtUtc.AddMilliseconds(-500) || after.Ended > map.AtUtc.AddMilliseconds(500))
            {
                return false;
            }
            var hasBefore = before.Flows.Contains(map.Flow);
            var hasAfter = after.Flows.Contains(map.Flow);
            // The notification's flow must appear on one side, and the other side must have at
            // least one flow of any kind.
            return (hasBefore && after.Flows.Count > 0) || (hasAfter && before.Flows.Count > 0);
        }

        internal static DiscoveryResult Match(List<DiscoveryMapEvent> events, List<DiscoveryFrame> frames, List<object> notes = null, List<DiscoveryFlowSample> ownership = null)
        {
            var values = new Dictionary<long, List<DiscoveryMapEvent>>();
            var contradictions = new HashSet<long>();
            string previous = null;
            var ownedNotifications = 0;
            for (var i = 0; i < events.Count; i++)
            {
                var map = events[i];
                // 通知直後にマップ数値がもう一度記録されても、同じ移動1回分として1件に丸める。
                if (map.Name == previous)
                {
                    continue;
                }
                previous = map.Name;
                // The window lasts 10 s or ends at the next different map's notification,
                // whichever comes first: an event at t followed by a new map at t+3 s gives the
                // window [t, t+3 s).
                var end = map.AtUtc.AddSeconds(10);
                var next = events.Skip(i + 1).FirstOrDefault(v => v.Name != map.Name);
                if (next != null && next.AtUtc < end)
                {
                    end = next.AtUtc;
                }
                // Without ownership samples, any frame containing the flow that began no later
                // than 250 ms after and ended no earlier than 1 s before the notification counts
                // as ownership.
                var owned = ownership != null
                    ? OwnsNotification(map, ownership)
                    : frames.Any(f => f.Flows.Contains(map.Flow) && f.Began <= map.AtUtc.AddMilliseconds(250) && f.Ended >= map.AtUtc.AddSeconds(-1));
                // Frames must lie fully inside the window and carry a flow; ordering by Ended
                // makes the last one the latest settled state.
                var stable = frames.Where(f => f.Began >= map.AtUtc && f.Ended < end && f.Flows.Count > 0).OrderBy(f => f.Ended).ToList();
                if (owned)
                {
                    ownedNotifications++;
                }
                // Unowned events add neither agreements nor contradictions.
                var final = owned ? stable.LastOrDefault() : null;
                var keys = new List<long>();
                if (final != null)
                {
                    foreach (var value in final.Values)
                    {
                        if (value.Value == map.Name)
                        {
                            List<DiscoveryMapEvent> list;
                            if (!values.TryGetValue(value.Key, out list))
                            {
                                values[value.Key] = list = new List<DiscoveryMapEvent>();
                            }
                            list.Add(map);
                            keys.Add(value.Key);
                        }
                        else
                        {
                            // A single mismatch excludes the key for good, even if it agreed on
                            // other events.
                            contradictions.Add(value.Key);
                        }
                    }
                }
                if (notes != null)
                {
                    notes.Add(new
                    {
                        map = map.Name,
                        at_utc = map.AtUtc.ToString("o"),
                        notification_owned = owned,
                        time_window_frames = stable.Count,
                        chosen_frame_utc = final == null ? null : final.Ended.ToString("o"),
                        agreeing_rvas = keys.Select(v => "0x" + v.ToString("x")).ToArray(),
                        reason = !owned ? "notification_owner_unconfirmed" : final == null ? "no_post_transition_sample" : "compared"
                    });
                }
            }
            // A key that agreed on two events that were both map A has Count 2 but only one
            // distinct name, so it is dropped.
            var candidates = values.Where(k => !contradictions.Contains(k.Key) && k.Value.Count >= 2 && k.Value.Select(m => m.Name).Distinct().Count() >= 2).Select(k => k.Key).OrderBy(k => k).ToList();
            // Checked in order: fewer than two distinct maps, then fewer than two owned
            // notifications. If some key met the agreement rule, it must have been excluded by a
            // contradiction, which picks the mismatch message.
            var reason = events.Select(m => m.Name).Distinct().Count() < 2 ? "異なる2種類のマップを受信できていません。別のマップへ移動して確認してください。" :
                ownedNotifications < 2 ? "通知元が選択したROの接続であることを十分確認できませんでした。もう一度開始してマップを往復してください。" :
                (values.Any(k => k.Value.Count >= 2 && k.Value.Select(m => m.Name).Distinct().Count() >= 2) ?
                    "候補のメモリ値にパケットのマップ名と一致しない記録がありました。移動後に数秒待って再確認してください。" :
                    "異なる2マップでの有効な一致が不足しています。移動後に数秒待ってから次のマップへ移動してください。");
            // FailureReason is set only when no key survives; CurrentMap is the last raw event,
            // including a collapsed repeat.
            return new DiscoveryResult
            {
                FailureReason = candidates.Count == 0 ? reason : null,
                Candidates = candidates,
                Maps = events.Select(m => m.Name).Distinct().ToList(),
                Events = events.Count,
                CurrentMap = events.Count == 0 ? null : events[events.Count - 1].Name
            };
        }
    }
}
