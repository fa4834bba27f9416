/*
 * Returns a copy of a craft node with ruler-marker and reference-image PART nodes removed, leaving
 * the original unchanged. It throws if a marker is the first PART node or if a marker links to a
 * non-marker part. Otherwise it removes the marker nodes, drops their ids from the link and sym
 * values of the remaining parts, and sets the second field of matching attN and srfN entries to
 * "Null". Install only sets the Ready flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CraftSettings
{
    public static class StockCraftSaveFilter
    {
        public static bool Ready { get; private set; }

        public static void Install()
        {
            Ready = true;
        }

        /// <summary>
        /// A PART node counts as a marker when its part value starts with either prefix.
        /// </summary>
        private static bool IsMarker(ConfigNode part) { string id = part.GetValue("part") ?? ""; return id.StartsWith("CraftSettingsRulerMarker_", StringComparison.Ordinal) || id.StartsWith("CraftSettingsReferenceImage_", StringComparison.Ordinal); }

        public static ConfigNode CleanCopy(ConfigNode original)
        {
            var copy = original.CreateCopy(); var parts = copy.GetNodes("PART"); var markers = parts.Where(IsMarker).ToList();
            if (markers.Count == 0) return copy;
            // The first PART node may not be a marker, so the save aborts.
            if (IsMarker(parts[0])) throw new InvalidOperationException("스톡 파츠를 중심파츠로 지정한 뒤 저장하세요.");
            var removed = new HashSet<string>(markers.Select(p => p.GetValue("part")));
            foreach (var marker in markers)
            {
                var targets = marker.GetValues("link");
                // Any linked part that is not itself a marker aborts the save.
                if (targets.Any(id => !removed.Contains(id))) throw new InvalidOperationException("마커 아래의 파츠를 스톡 파츠에 연결한 뒤 저장하세요.");
            }
            foreach (var marker in markers) copy.RemoveNode(marker);
            foreach (var part in copy.GetNodes("PART"))
            {
                foreach (string name in new[] { "link", "sym" })
                {
                    var values = part.GetValues(name);
                    // Values are rewritten only when one was removed, keeping the order of the
                    // rest.
                    if (values.Any(removed.Contains)) { part.RemoveValues(name); foreach (var value in values.Where(v => !removed.Contains(v))) part.AddValue(name, value); }
                }
                foreach (string name in new[] { "attN", "srfN" })
                {
                    var values = part.GetValues(name);
                    // Only the second comma field is checked: "top,M" with M removed becomes
                    // "top,Null" and the entry stays.
                    if (values.Any(v => v.Split(',').Length > 1 && removed.Contains(v.Split(',')[1])))
                    { part.RemoveValues(name); foreach (var value in values) { var split = value.Split(','); if (split.Length > 1 && removed.Contains(split[1])) split[1] = "Null"; part.AddValue(name, string.Join(",", split)); } }
                }
            }
            return copy;
        }
    }
}
