/*
 * Keeps a list of delay links for each ControlledAxis and saves and loads it with the axis's own
 * ConfigNode. The lists sit in a ConditionalWeakTable keyed by axis, so an entry lasts only as
 * long as its axis does. Install applies Harmony postfixes to ControlledAxis.OnSave and OnLoad.
 * After the game saves, the postfix writes the list as CRAFTSETTINGS_DELAY_LINK child nodes; after
 * it loads, the postfix rebuilds the list from them. Install must run before any save or load for
 * links to persist. If patching throws, Ready stays false and Error holds the exception text.
 */
using Expansions.Serenity;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;

namespace CraftSettings {
    public static class KalDelayLinks {
        private sealed class State {
            public List<KalDelayLink> links = new List<KalDelayLink>();
        }

        /// <summary>
        /// The weak table does not keep an axis alive, so a removed axis's links are dropped with
        /// it.
        /// </summary>
        private static readonly ConditionalWeakTable<ControlledAxis, State> states = new ConditionalWeakTable<ControlledAxis, State>();
        public static bool Ready { get; private set; }
        public static string Error { get; private set; }

        public static List<KalDelayLink> Get(ControlledAxis axis) {
            // Returns the live stored list, so changes to it change the axis's state. The first
            // call for an axis creates an empty list.
            return states.GetOrCreateValue(axis).links;
        }

        public static void Commit(ControlledAxis axis, KalDelayPlan plan) {
            // Stores the plan's list by reference in place of the old one; nothing is copied.
            states.GetOrCreateValue(axis).links = plan.links;
        }

        public static void Install() {
            // Ready is set only on success, so a later call after a failure tries patching again.
            if (Ready) {
                return;
            }
            try {
                Harmony harmony = new Harmony("CraftSettings.KalDelayLinks");
                // The postfix names must match the private methods below. Harmony fills __instance
                // with the patched axis and __0 with the first argument, the ConfigNode.
                harmony.Patch(AccessTools.Method(typeof(ControlledAxis), "OnSave", new Type[] { typeof(ConfigNode) }), postfix: new HarmonyMethod(typeof(KalDelayLinks), "AfterSave"));
                harmony.Patch(AccessTools.Method(typeof(ControlledAxis), "OnLoad", new Type[] { typeof(ConfigNode) }), postfix: new HarmonyMethod(typeof(KalDelayLinks), "AfterLoad"));
                Ready = true;
            } catch (Exception e) {
                Error = e.ToString();
            }
        }

        public static void SaveMetadata(ConfigNode node, List<KalDelayLink> links) {
            // Clearing old link nodes first means repeated saves to the same node do not pile up
            // duplicates.
            node.RemoveNodes("CRAFTSETTINGS_DELAY_LINK");
            foreach (KalDelayLink link in links) {
                ConfigNode child = node.AddNode("CRAFTSETTINGS_DELAY_LINK");
                // The "R" round-trip format with the invariant culture lets the float read back to
                // the same value whatever the locale.
                child.AddValue("origin", link.origin.ToString("R", CultureInfo.InvariantCulture));
                child.AddValue("delay", link.delay.ToString("R", CultureInfo.InvariantCulture));
                foreach (float time in link.children) {
                    child.AddValue("child", time.ToString("R", CultureInfo.InvariantCulture));
                }
            }
        }

        public static List<KalDelayLink> LoadMetadata(ConfigNode node) {
            var loaded = new List<KalDelayLink>();
            foreach (ConfigNode child in node.GetNodes("CRAFTSETTINGS_DELAY_LINK")) {
                double origin;
                double delay;
                // A whole link is skipped if origin or delay fails to parse, origin is negative,
                // delay is not positive, or either is beyond float range. The range check keeps
                // the float cast finite.
                if (!PropertyOverrides.TryNumber(child.GetValue("origin"), out origin) ||
                        !PropertyOverrides.TryNumber(child.GetValue("delay"), out delay) ||
                        origin < 0 || origin > float.MaxValue || delay <= 0 || delay > float.MaxValue) {
                    continue;
                }
                KalDelayLink link = new KalDelayLink { origin = (float)origin, delay = (float)delay };
                foreach (string value in child.GetValues("child")) {
                    double time;
                    // Bad child values are dropped one at a time, so a link can load with fewer
                    // children, or with none.
                    if (PropertyOverrides.TryNumber(value, out time) && time >= 0 && time <= float.MaxValue) {
                        link.children.Add((float)time);
                    }
                }
                loaded.Add(link);
            }
            return loaded;
        }

        private static void AfterSave(ControlledAxis __instance, ConfigNode __0) {
            SaveMetadata(__0, Get(__instance));
        }

        private static void AfterLoad(ControlledAxis __instance, ConfigNode __0) {
            // Loading replaces the list outright; a node with no link children yields an empty
            // list.
            states.GetOrCreateValue(__instance).links = LoadMetadata(__0);
        }
    }
}
