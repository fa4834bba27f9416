/*
 * Checks that delay links survive a ControlledAxis save and reload once the KalDelayLinks Harmony
 * patches are installed, and that loading metadata drops bad entries. Each link holds an origin
 * key time, a delay and child key times. The first test builds a held key with
 * KalDelayMath.Prepare, writes its points into the axis curve and commits the plan. It then saves
 * twice, reparses the saved text and loads it into a fresh axis. The finally block removes the
 * patches and resets Ready when they were not installed before, so this test leaves the static
 * state as it found it.
 */
using System.Collections.Generic;
using System.Linq;
using CraftSettings;
using Expansions.Serenity;
using HarmonyLib;
using UnityEngine;
using Xunit;

public class KalDelayLinkTests
{
    [Fact]
    public void InstalledPatchesCarryDelayLinksThroughAxisSaveAndLoad()
    {
        // The prior state decides in finally whether the patches must be removed again.
        bool wasReady = KalDelayLinks.Ready;
        try
        {
            KalDelayLinks.Install();
            Assert.True(KalDelayLinks.Ready, KalDelayLinks.Error);
            var axis = new ControlledAxis();
            // The middle key at one third, value 2, gets a 0.1 hold with no earlier links, so the
            // plan carries one link and its copy keys.
            var plan = KalDelayMath.Prepare(
                new[] { new KalPoint(0f, 0f), new KalPoint(1f / 3f, 2f), new KalPoint(1f, 0f) },
                1, 1f / 3f, 2f, 0.1f, 1f, new List<KalDelayLink>());
            // The curve is filled from the plan's points so that the link's origin and children
            // lie on real keys.
            axis.timeValue.Curve.keys = plan.points
                .Select(p => new Keyframe(p.time, p.value, p.inSlope, p.outSlope)).ToArray();
            KalDelayLinks.Commit(axis, plan);

            var saved = new ConfigNode("AXIS");
            // Saving twice must still leave a single link node, so a save replaces any earlier
            // link node rather than adding to it.
            axis.OnSave(saved);
            axis.OnSave(saved);
            Assert.Single(saved.GetNodes("CRAFTSETTINGS_DELAY_LINK"));

            var loaded = new ControlledAxis();
            // The round trip goes through text so that parsing is checked as well as node copying.
            loaded.OnLoad(ConfigNode.Parse(saved.ToString()).GetNode("AXIS"));
            KalDelayLink link = Assert.Single(KalDelayLinks.Get(loaded));
            KalDelayLink original = plan.links[0];
            Assert.Equal(original.origin, link.origin);
            Assert.Equal(original.delay, link.delay);
            Assert.Equal(original.children, link.children);
            float[] times = loaded.timeValue.Curve.keys.Select(k => k.time).ToArray();
            Assert.Contains(link.origin, times);
            Assert.All(link.children, child => Assert.Contains(child, times));

            // Loading a node with no link entries must clear the links the axis already held.
            loaded.OnLoad(new ConfigNode("AXIS"));
            Assert.Empty(KalDelayLinks.Get(loaded));
        }
        finally
        {
            if (!wasReady)
            {
                new Harmony("CraftSettings.KalDelayLinks").UnpatchAll("CraftSettings.KalDelayLinks");
                // Ready is reset through reflection.
                typeof(KalDelayLinks).GetProperty("Ready").SetValue(null, false);
            }
        }
    }

    [Fact]
    public void LoadSkipsLinksWithBadOriginOrDelayAndDropsBadChildrenAlone()
    {
        // The first link mixes valid children with an unparseable one and a negative one. The
        // other four have a bad origin (text, negative) or a bad delay (zero, NaN).
        var node = ConfigNode.Parse(
            "CRAFTSETTINGS_DELAY_LINK\n{\norigin = 0.5\ndelay = 0.1\nchild = 0.4\nchild = x\nchild = -0.2\nchild = 0.6\n}\n" +
            "CRAFTSETTINGS_DELAY_LINK\n{\norigin = x\ndelay = 0.1\nchild = 0.2\n}\n" +
            "CRAFTSETTINGS_DELAY_LINK\n{\norigin = -0.1\ndelay = 0.1\nchild = 0.2\n}\n" +
            "CRAFTSETTINGS_DELAY_LINK\n{\norigin = 0.3\ndelay = 0\nchild = 0.2\n}\n" +
            "CRAFTSETTINGS_DELAY_LINK\n{\norigin = 0.3\ndelay = NaN\nchild = 0.2\n}\n");

        KalDelayLink link = Assert.Single(KalDelayLinks.LoadMetadata(node));
        Assert.Equal(0.5f, link.origin);
        Assert.Equal(0.1f, link.delay);
        // Only the bad children are dropped; their link survives with 0.4 and 0.6.
        Assert.Equal(new[] { 0.4f, 0.6f }, link.children);
    }
}
