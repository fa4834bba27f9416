/*
 * Tests craft text handling. CraftTextValidator.Validate checks a whole parsed craft.
 * PartTextPatch parses one edited PART block, finds parts by id, merges an edit into every
 * symmetry target, verifies a reloaded craft against the expected result and checks typed field
 * values. Two fixtures drive most cases. ValidCraft is a three-part craft that must pass
 * validation. SymmetricCraft is a pod with two mirrored tanks whose modules and resources differ.
 * Cases mutate fixture text by exact string replacement. The helpers first assert that the
 * searched text is present, so a changed fixture cannot let a case pass without editing anything.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using CraftSettings;
using UnityEngine;
using Xunit;

public class CraftTextTests
{
    /// <summary>
    /// Covers attachment values with extra suffixes ("Null_0", "pod_1_0|0.5|0"). Here tank_2 and
    /// tank_3 name each other as sym, and pod_1 links both.
    /// </summary>
    const string ValidCraft = @"
ship = Test
persistentId = 5
steamPublishedFileId = 0
type = VAB
vesselType = Ship
size = 1,2,3
rot = 0,0,0,1
PART
{
    part = pod_1
    persistentId = 11
    pos = 0,0,0
    rot = 0,0,0,1
    symMethod = Radial
    autostrutMode = Off
    rigidAttachment = False
    istg = 0
    link = tank_2
    link = tank_3
    attN = bottom,tank_2
    attN = top,Null_0
}
PART
{
    part = tank_2
    attPos = 0,0,0
    srfN = srfAttach,pod_1
    sym = tank_3
    RESOURCE
    {
        name = LiquidFuel
        amount = 10
        maxAmount = 20
    }
}
PART
{
    part = tank_3
    attN = top,pod_1_0|0.5|0
    attN = bottom,Null
    sym = tank_2
}";

    /// <summary>
    /// Gives tank_2 and tank_3 the same block shape but different pos values, first-module
    /// thrustPercentage and partId, overrideGroup values and resources; tank_3 alone has
    /// MonoPropellant. Merges can therefore be checked to keep each part's own values.
    /// </summary>
    const string SymmetricCraft = @"
ship = Test
PART
{
    part = pod_1
    link = tank_2
    link = tank_3
}
PART
{
    part = tank_2
    pos = 1,0,0
    attm = 1
    autostrutMode = Off
    sym = tank_3
    PARTDATA
    {
        flag = 1
    }
    MODULE
    {
        name = ModuleEngines
        isEnabled = True
        thrustPercentage = 100
        partId = 7
        CURVE
        {
            key = 0 1
        }
    }
    MODULE
    {
        name = ModuleEngines
        isEnabled = True
        thrustPercentage = 50
        ACTIONS
        {
            ActivateAction
            {
                actionGroup = None
                active = True
                overrideGroup = None
                overrideGroup = None
            }
        }
    }
    RESOURCE
    {
        name = LiquidFuel
        amount = 100
        maxAmount = 100
        flowState = True
    }
}
PART
{
    part = tank_3
    pos = -1,0,0
    attm = 1
    autostrutMode = Off
    sym = tank_2
    PARTDATA
    {
        flag = 1
    }
    MODULE
    {
        name = ModuleEngines
        isEnabled = True
        thrustPercentage = 90
        partId = 8
        CURVE
        {
            key = 0 1
        }
    }
    MODULE
    {
        name = ModuleEngines
        isEnabled = True
        thrustPercentage = 50
        ACTIONS
        {
            ActivateAction
            {
                actionGroup = None
                active = True
                overrideGroup = Gear
                overrideGroup = None
            }
        }
    }
    RESOURCE
    {
        name = LiquidFuel
        amount = 80
        maxAmount = 100
        flowState = True
    }
    RESOURCE
    {
        name = MonoPropellant
        amount = 3
        maxAmount = 4
        isTweakable = False
    }
}";

    static readonly string[] Both = { "tank_2", "tank_3" };

    /// <summary>
    /// The installed-part predicate rejects only the name "ghost", so ids such as ghost_3 fail as
    /// uninstalled parts.
    /// </summary>
    static void Validate(string text) { CraftTextValidator.Validate(ConfigNode.Parse(text), name => name != "ghost"); }

    /// <summary>
    /// Checks that the fixture contains the text to replace, then that validation throws and that
    /// the message names the bad value.
    /// </summary>
    static void Invalid(string text, string find, string replace, string detail)
    {
        Assert.Contains(find, text);
        FormatException error = Assert.Throws<FormatException>(() => Validate(text.Replace(find, replace)));
        Assert.Contains(detail, error.Message);
    }

    /// <summary>
    /// The text comes from ConfigNode.ToString of tank_2, so find strings must use its tab
    /// indentation, for example "\n\t\tthrustPercentage".
    /// </summary>
    static string Edited(string find, string replace)
    {
        string text = PartTextPatch.Find(ConfigNode.Parse(SymmetricCraft), "tank_2").ToString();
        Assert.Contains(find, text);
        return text.Replace(find, replace);
    }

    /// <summary>
    /// Only ModuleEngines thrustPercentage has a type (float). Every other field returns null.
    /// </summary>
    static Type FieldType(string id, string module, int index, string field)
    {
        return module != "ModuleEngines" ? null : field == "thrustPercentage" ? typeof(float) : null;
    }

    /// <summary>
    /// Always edits with tank_2 as the selected part. Resources named "Unobtainium" are rejected by
    /// the filter.
    /// </summary>
    static ConfigNode Merge(ConfigNode craft, string edited, params string[] targets)
    {
        return PartTextPatch.Merge(craft, "tank_2", PartTextPatch.Parse(edited), targets,
            resource => resource != "Unobtainium", FieldType);
    }

    static ConfigNode Merge(string edited) { return Merge(ConfigNode.Parse(SymmetricCraft), edited, Both); }

    static ConfigNode Part(ConfigNode craft, string id) { return PartTextPatch.Find(craft, id); }

    /// <summary>
    /// Modules are picked by position because both modules of a tank share the name ModuleEngines.
    /// </summary>
    static ConfigNode Module(ConfigNode craft, string id, int index) { return Part(craft, id).GetNodes("MODULE")[index]; }

    static ConfigNode Resource(ConfigNode craft, string id, string name)
    {
        // SingleOrDefault returns null for a missing resource and throws if a part holds two
        // resources with the same name.
        return Part(craft, id).GetNodes("RESOURCE").SingleOrDefault(node => node.GetValue("name") == name);
    }

    [Fact]
    public void ValidCraftWithKspAttachmentSuffixesPasses()
    {
        Validate(ValidCraft);
        // A srfN target with the pipe-separated suffix also passes.
        Validate(ValidCraft.Replace("srfN = srfAttach,pod_1", "srfN = srfAttach,pod_1_0|0|0"));
    }

    [Fact]
    public void ShipValuesAreRequiredAndMustParse()
    {
        // A missing ship value, a ship value of only spaces, and a craft cut off before its first
        // PART all fail validation.
        Assert.Throws<FormatException>(() => Validate(ValidCraft.Replace("ship = Test", "")));
        Assert.Throws<FormatException>(() => Validate(ValidCraft.Replace("ship = Test", "ship =  ")));
        Assert.Throws<FormatException>(() => Validate(ValidCraft.Substring(0, ValidCraft.IndexOf("PART", StringComparison.Ordinal))));
        Invalid(ValidCraft, "persistentId = 5", "persistentId = -5", "persistentId = -5");
        Invalid(ValidCraft, "steamPublishedFileId = 0", "steamPublishedFileId = 1.5", "steamPublishedFileId");
    }

    [Fact]
    public void EnumFieldsTakeDeclaredNamesOrDeclaredNumbers()
    {
        // Enum fields accept a declared name or a declared number, as with "type = 2" and
        // "symMethod = 1". An undeclared number (99) or an unknown name (Hangar) is rejected.
        Validate(ValidCraft.Replace("type = VAB", "type = 2").Replace("vesselType = Ship", "vesselType = Plane")
            .Replace("symMethod = Radial", "symMethod = 1").Replace("autostrutMode = Off", "autostrutMode = Grandparent"));
        Invalid(ValidCraft, "type = VAB", "type = 99", "type = 99");
        Invalid(ValidCraft, "type = VAB", "type = Hangar", "type = Hangar");
        Invalid(ValidCraft, "vesselType = Ship", "vesselType = 42", "vesselType");
        Invalid(ValidCraft, "symMethod = Radial", "symMethod = Diagonal", "symMethod");
        Invalid(ValidCraft, "autostrutMode = Off", "autostrutMode = Sometimes", "autostrutMode");
    }

    [Fact]
    public void VectorsNeedTheirExactCountOfFiniteNumbers()
    {
        // Negative values and exponent notation are accepted as finite numbers.
        Validate(ValidCraft.Replace("pos = 0,0,0", "pos = 1.5,-2,3e2"));
        Invalid(ValidCraft, "size = 1,2,3", "size = 1,2", "size");
        // The find text includes "\nPART" so that only the ship-level rot is changed, not the
        // part's rot.
        Invalid(ValidCraft, "rot = 0,0,0,1\nPART", "rot = 0,0,1\nPART", "rot");
        Invalid(ValidCraft, "pos = 0,0,0", "pos = 1,2,NaN", "pos");
        // 1e39 is beyond the float range, so it is rejected like NaN.
        Invalid(ValidCraft, "pos = 0,0,0", "pos = 1e39,0,0", "pos");
        Invalid(ValidCraft, "attPos = 0,0,0", "attPos = 0,x,0", "attPos");
        // Replaces attPos with an attRot0 that has five numbers instead of four.
        Invalid(ValidCraft, "attPos = 0,0,0", "attRot0 = 0,0,0,1,0", "attRot0");
    }

    [Fact]
    public void PartIdsNameAnInstalledPartWithAUniqueNumber()
    {
        // An id must be a name, an underscore and a number. A missing number, a non-numeric number
        // and an empty name all fail.
        Invalid(ValidCraft, "part = pod_1", "part = pod", "pod");
        Invalid(ValidCraft, "part = pod_1", "part = pod_x", "pod_x");
        Invalid(ValidCraft, "part = pod_1", "part = _1", "_1");
        // fuel_2 reuses the number 2 already held by tank_2, so numbers must be unique across
        // names. ghost_3 fails the installed-part predicate.
        Invalid(ValidCraft, "part = tank_3", "part = fuel_2", "fuel_2");
        Invalid(ValidCraft, "part = tank_3", "part = ghost_3", "ghost_3");
    }

    [Fact]
    public void PartNumbersFlagsAndResourceAmountsMustParse()
    {
        Invalid(ValidCraft, "persistentId = 11", "persistentId = -1", "persistentId = -1");
        Invalid(ValidCraft, "istg = 0", "istg = 1.5", "istg = 1.5");
        Invalid(ValidCraft, "rigidAttachment = False", "rigidAttachment = yes", "rigidAttachment = yes");
        Invalid(ValidCraft, "amount = 10", "amount = NaN", "amount = NaN");
        Invalid(ValidCraft, "maxAmount = 20", "maxAmount = 1e999", "maxAmount = 1e999");
    }

    [Fact]
    public void LinksSymmetryAndAttachmentsMustNamePartsOfTheCraft()
    {
        // The message shows the offending value in brackets.
        Invalid(ValidCraft, "link = tank_3", "link = tank_9", "[tank_9]");
        // tank_3 also links tank_2, which pod_1 already links, so tank_2 would have two parents.
        Invalid(ValidCraft, "sym = tank_2", "sym = tank_2\n    link = tank_2", "[tank_2]");
        // tank_2 is made symmetric with itself. The next case names a part that does not exist.
        Invalid(ValidCraft, "sym = tank_3", "sym = tank_2", "[tank_2]");
        Invalid(ValidCraft, "sym = tank_3", "sym = tank_7", "[tank_7]");
        Invalid(ValidCraft, "attN = top,Null_0", "attN = top", "[top]");
        Invalid(ValidCraft, "attN = top,Null_0", "attN = top,ghost_4", "[top,ghost_4]");
        Invalid(ValidCraft, "srfN = srfAttach,pod_1", "srfN = srfAttach,pod_12", "[srfAttach,pod_12]");
    }

    [Fact]
    public void CraftNeedsOneRootReachingEveryPart()
    {
        // Without pod_1's link to tank_3, tank_3 becomes a second root.
        Invalid(ValidCraft, "link = tank_3\n", "", "tank_3");
        // tank_3 and a new tank_4 link each other, so neither can be reached from pod_1 and they
        // form a loop. The find text "sym = tank_2\n}" is the end of tank_3's block.
        string detached = ValidCraft.Replace("link = tank_3\n", "").Replace("sym = tank_2\n}", "sym = tank_2\n    link = tank_4\n}\nPART\n{\n    part = tank_4\n    link = tank_3\n}");
        Assert.Contains("part = tank_4", detached);
        FormatException cycle = Assert.Throws<FormatException>(() => Validate(detached));
        Assert.Contains("tank_3", cycle.Message);
        // tank_2 links back to pod_1, which closes a loop through the root.
        Invalid(ValidCraft, "sym = tank_3\n", "sym = tank_3\n    link = pod_1\n", "pod_1");
    }

    [Fact]
    public void PartTextMustHoldExactlyOnePartBlock()
    {
        // Parse returns the PART node itself, not a wrapper craft.
        ConfigNode part = PartTextPatch.Parse("PART\n{\n\tpart = tank_2\n\tMODULE\n\t{\n\t\tname = M\n\t}\n}");
        Assert.Equal("PART", part.name);
        Assert.Equal("tank_2", part.GetValue("part"));
        // Two PART blocks, a value outside the block, a non-PART block and empty text are all
        // refused.
        Assert.Throws<FormatException>(() => PartTextPatch.Parse("PART\n{\n}\nPART\n{\n}"));
        Assert.Throws<FormatException>(() => PartTextPatch.Parse("ship = X\nPART\n{\n}"));
        Assert.Throws<FormatException>(() => PartTextPatch.Parse("MODULE\n{\n}"));
        Assert.Throws<FormatException>(() => PartTextPatch.Parse(""));

        ConfigNode craft = ConfigNode.Parse(SymmetricCraft);
        // Find returns null for an absent id but throws when two parts share the id.
        Assert.Null(PartTextPatch.Find(craft, "tank_9"));
        Part(craft, "tank_3").SetValue("part", "tank_2");
        Assert.Throws<InvalidOperationException>(() => PartTextPatch.Find(craft, "tank_2"));
    }

    [Fact]
    public void SyntaxErrorsPointAtTheLineOfTheFault()
    {
        // A byte-order mark, // comments and blank lines are accepted.
        PartTextPatch.Parse("\uFEFF// note\n\nPART // the part\n{\n\tpart = a_1 // id\n\n}\n");
        var cases = new Dictionary<string, int>
        {
            { "PART\nx = 1\n{\n}", 1 },
            { "PART\n{\n\t= 1\n}", 3 },
            { "PART\n{\n\ta{b = 1\n}", 3 },
            { "PART\n{\n}\n}", 4 },
            { "PART\n{ x\n}", 2 },
            { "PART\n{\n\tMODULE\n\t{\n\t\tname = M\n", 3 },
            { "PART\n{\n\tMODULE\n\tRESOURCE\n\t{\n\t}\n}", 3 },
            { "PART\n{\n\tMODULE\n}", 4 },
            { string.Concat(Enumerable.Repeat("A\n{\n", 129)) + string.Concat(Enumerable.Repeat("}\n", 129)), 258 },
        };
        foreach (KeyValuePair<string, int> item in cases)
        {
            FormatException error = Assert.Throws<FormatException>(() => PartTextPatch.Parse(item.Key));
            // Takes the first run of digits in the message as the reported line number.
            Assert.Equal(item.Value.ToString(), Regex.Match(error.Message, "[0-9]+").Value);
        }
    }

    [Fact]
    public void MergeAppliesTheEditToEveryTargetAndKeepsTheirOwnValues()
    {
        var lookups = new List<string>();
        ConfigNode craft = ConfigNode.Parse(SymmetricCraft);
        // Edits a part value, a float module field, a combined action-group flag value, and the
        // second of two duplicate overrideGroup keys.
        string text = Edited("autostrutMode = Off", "autostrutMode = Grandparent").Replace("thrustPercentage = 50", "thrustPercentage = 75")
            .Replace("actionGroup = None", "actionGroup = Stage, Custom01")
            .Replace("overrideGroup = None\n\t\t\t\toverrideGroup = None", "overrideGroup = None\n\t\t\t\toverrideGroup = Abort");
        // tank_3 is listed twice as a target, and the merge still succeeds. The field-type lookup
        // records every call it receives.
        ConfigNode merged = PartTextPatch.Merge(craft, "tank_2", PartTextPatch.Parse(text), new[] { "tank_2", "tank_3", "tank_3" },
            resource => true, (id, module, index, field) => { lookups.Add(id + "/" + module + "/" + index + "/" + field); return FieldType(id, module, index, field); });

        foreach (string id in Both)
        {
            Assert.Equal("Grandparent", Part(merged, id).GetValue("autostrutMode"));
            Assert.Equal("75", Module(merged, id, 1).GetValue("thrustPercentage"));
            Assert.Equal("Stage, Custom01", Module(merged, id, 1).GetNode("ACTIONS").GetNode("ActivateAction").GetValue("actionGroup"));
        }
        // Duplicate keys merge by position: tank_3 keeps its own Gear in the first overrideGroup
        // and takes Abort in the second.
        Assert.Equal(new[] { "None", "Abort" }, Module(merged, "tank_2", 1).GetNode("ACTIONS").GetNode("ActivateAction").GetValues("overrideGroup"));
        Assert.Equal(new[] { "Gear", "Abort" }, Module(merged, "tank_3", 1).GetNode("ACTIONS").GetNode("ActivateAction").GetValues("overrideGroup"));
        // Values that were not edited keep each target's own content, such as tank_3's pos, its
        // first-module thrustPercentage of 90 and its partId of 8.
        Assert.Equal("-1,0,0", Part(merged, "tank_3").GetValue("pos"));
        Assert.Equal("90", Module(merged, "tank_3", 0).GetValue("thrustPercentage"));
        Assert.Equal("8", Module(merged, "tank_3", 0).GetValue("partId"));
        // Distinct is used so that repeated calls do not matter. Only the changed thrustPercentage
        // was looked up, once per target.
        Assert.Equal(new[] { "tank_2/ModuleEngines/1/thrustPercentage", "tank_3/ModuleEngines/1/thrustPercentage" }, lookups.Distinct());
        // Merge leaves the input craft untouched and copies the untargeted pod unchanged.
        Assert.True(PartTextPatch.SameData(ConfigNode.Parse(SymmetricCraft), craft));
        Assert.True(PartTextPatch.SameData(Part(craft, "pod_1"), Part(merged, "pod_1")));
    }

    [Fact]
    public void MergeRefusesProtectedFieldsAndChangedStructure()
    {
        // Each text breaks one rule. It changes a protected value (pos, partId, PARTDATA, CURVE),
        // adds or removes links or sym, gives a typed field an unparsable, out-of-range or
        // duplicated value, adds a new key or node, misorders a value before a node, uses an
        // undeclared or numeric action group, or renames a module or block.
        var refused = new[]
        {
            Edited("pos = 1,0,0", "pos = 2,0,0"),
            Edited("part = tank_2", "part = tank_2\n\tlink = pod_1"),
            Edited("sym = tank_3\n", ""),
            Edited("partId = 7", "partId = 9"),
            Edited("thrustPercentage = 50", "thrustPercentage = fifty"),
            Edited("thrustPercentage = 50", "thrustPercentage = 1e39"),
            Edited("thrustPercentage = 50", "thrustPercentage = 50\n\t\tthrustPercentage = 60"),
            Edited("thrustPercentage = 50", "thrustPercentage = 50\n\t\tfuelFlow = 2"),
            Edited("isEnabled = True\n\t\tthrustPercentage = 50", "isEnabled = maybe\n\t\tthrustPercentage = 50"),
            Edited("flag = 1", "flag = 2"),
            Edited("key = 0 1", "key = 0 2"),
            Edited("active = True", "active = True\n\t\t\t\tEXTRA\n\t\t\t\t{\n\t\t\t\t}"),
            Edited("ActivateAction", "foo = 1\n\t\t\tActivateAction"),
            Edited("actionGroup = None", "actionGroup = 3"),
            Edited("actionGroup = None", "actionGroup = Launch"),
            Edited("name = ModuleEngines\n\t\tisEnabled = True\n\t\tthrustPercentage = 100", "name = ModuleGimbal\n\t\tisEnabled = True\n\t\tthrustPercentage = 100"),
            Edited("PARTDATA", "PARTDATA2"),
        };
        foreach (string text in refused)
            Assert.Throws<FormatException>(() => Merge(text));

        string withoutModule = PartTextPatch.Find(ConfigNode.Parse(SymmetricCraft), "tank_2").ToString();
        // Cuts from the first "\tMODULE" to the second, which removes tank_2's first module block.
        // Changing the module count is refused.
        int start = withoutModule.IndexOf("\tMODULE", StringComparison.Ordinal), end = withoutModule.IndexOf("\tMODULE", start + 1, StringComparison.Ordinal);
        Assert.Throws<FormatException>(() => Merge(withoutModule.Remove(start, end - start)));
        // Changing isEnabled to another valid bool is allowed.
        Merge(Edited("isEnabled = True\n\t\tthrustPercentage = 50", "isEnabled = False\n\t\tthrustPercentage = 50"));
    }

    [Fact]
    public void MergeNeedsTheSelectedPartEveryTargetAndMatchingShapes()
    {
        string text = Edited("autostrutMode = Off", "autostrutMode = Root");
        // A selected id missing from the craft, a target list without the selected part, and a
        // target that does not exist all throw InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => PartTextPatch.Merge(ConfigNode.Parse(SymmetricCraft), "tank_9",
            PartTextPatch.Parse(text), new[] { "tank_9" }, resource => true, FieldType));
        Assert.Throws<InvalidOperationException>(() => Merge(ConfigNode.Parse(SymmetricCraft), text, "tank_3"));
        Assert.Throws<InvalidOperationException>(() => Merge(ConfigNode.Parse(SymmetricCraft), text, "tank_2", "tank_8"));

        ConfigNode doubled = ConfigNode.Parse(SymmetricCraft);
        // A duplicate key in a target causes a FormatException. A key missing from a target is
        // added with the edited value.
        Part(doubled, "tank_3").AddValue("autostrutMode", "Heaviest");
        Assert.Throws<FormatException>(() => Merge(doubled, text, Both));

        ConfigNode missing = ConfigNode.Parse(SymmetricCraft);
        Part(missing, "tank_3").RemoveValues("autostrutMode");
        Assert.Equal("Root", Part(Merge(missing, text, Both), "tank_3").GetValue("autostrutMode"));
    }

    [Fact]
    public void MergeEditsResourcesByName()
    {
        // Lowering maxAmount to 50 also lowers amount: tank_2's 100 and tank_3's 80 both become
        // 50.
        ConfigNode capacity = Merge(Edited("maxAmount = 100", "maxAmount = 50"));
        foreach (string id in Both)
        {
            Assert.Equal("50", Resource(capacity, id, "LiquidFuel").GetValue("amount"));
            Assert.Equal("50", Resource(capacity, id, "LiquidFuel").GetValue("maxAmount"));
        }

        // A negative amount leaves flowState False on both tanks.
        ConfigNode negative = Merge(Edited("amount = 100", "amount = -5"));
        Assert.Equal(new[] { "False", "False" }, Both.Select(id => Resource(negative, id, "LiquidFuel").GetValue("flowState")));

        string block = "\tRESOURCE\n\t{\n\t\tname = LiquidFuel\n\t\tamount = 100\n\t\tmaxAmount = 100\n\t\tflowState = True\n\t}\n";
        // Removing LiquidFuel from tank_2's text removes it from both tanks. tank_3's
        // MonoPropellant survives because it is not in tank_2's text.
        ConfigNode removed = Merge(Edited(block, ""));
        Assert.All(Both, id => Assert.Null(Resource(removed, id, "LiquidFuel")));
        Assert.NotNull(Resource(removed, "tank_3", "MonoPropellant"));

        // The added MonoPropellant replaces tank_3's own block: amount becomes 1 and only name,
        // amount and maxAmount remain, so isTweakable is gone. tank_3's LiquidFuel amount of 80 is
        // kept.
        ConfigNode added = Merge(Edited(block, block + "\tRESOURCE\n\t{\n\t\tname = MonoPropellant\n\t\tamount = 1\n\t\tmaxAmount = 2\n\t}\n"));
        foreach (string id in Both)
        {
            ConfigNode mono = Resource(added, id, "MonoPropellant");
            Assert.Equal(new[] { "name", "amount", "maxAmount" }, mono.values.Cast<ConfigNode.Value>().Select(value => value.name));
            Assert.Equal("1", mono.GetValue("amount"));
        }
        Assert.Equal("80", Resource(added, "tank_3", "LiquidFuel").GetValue("amount"));
    }

    [Fact]
    public void MergeRefusesInvalidResources()
    {
        // Refused resource edits are a bad bool, an undeclared or numeric flowMode, an unknown
        // key, an amount above maxAmount, a non-numeric amount, a name the filter rejects, and a
        // duplicate resource. flowMode = Both is accepted.
        var refused = new[]
        {
            Edited("flowState = True", "flowState = yes"),
            Edited("flowState = True", "flowMode = Sideways"),
            Edited("flowState = True", "flowMode = 7"),
            Edited("flowState = True", "density = 1"),
            Edited("amount = 100", "amount = 150"),
            Edited("amount = 100", "amount = lots"),
            Edited("name = LiquidFuel", "name = Unobtainium"),
            Edited("flowState = True\n\t}", "flowState = True\n\t}\n\tRESOURCE\n\t{\n\t\tname = LiquidFuel\n\t\tamount = 1\n\t\tmaxAmount = 1\n\t}"),
        };
        foreach (string text in refused)
            Assert.Throws<FormatException>(() => Merge(text));
        Merge(Edited("flowState = True", "flowMode = Both"));
    }

    [Fact]
    public void VerifyReloadChecksStructureResourcesAndOnlyTheEditedValues()
    {
        ConfigNode before = ConfigNode.Parse(SymmetricCraft);
        // Builds the expected craft from SymmetricCraft, with thrustPercentage 0.1, flags "Stage,
        // Custom01" and isEnabled False.
        ConfigNode expected = Merge(Edited("thrustPercentage = 50", "thrustPercentage = 0.1").Replace("actionGroup = None", "actionGroup = Stage, Custom01")
            .Replace("isEnabled = True\n\t\tthrustPercentage = 0.1", "isEnabled = False\n\t\tthrustPercentage = 0.1"));
        PartTextPatch.VerifyReload(expected, expected.CreateCopy(), before);

        ConfigNode rounded = expected.CreateCopy();
        foreach (string id in Both)
        {
            // Float rounding (0.100000001), lowercase bool text, a different flag order and a
            // changed unedited pos all still verify.
            Module(rounded, id, 1).SetValue("thrustPercentage", "0.100000001");
            Module(rounded, id, 1).SetValue("isEnabled", "false");
            Module(rounded, id, 1).GetNode("ACTIONS").GetNode("ActivateAction").SetValue("actionGroup", "Custom01, Stage");
            Part(rounded, id).SetValue("pos", "5,5,5");
        }
        PartTextPatch.VerifyReload(expected, rounded, before);

        // Each change must make VerifyReload throw. The changes are a reverted edited value, a
        // different flag set, a lost link, a changed attm, a removed resource, an amount off by
        // 1e-7, a missing part, and parts in a different order.
        var broken = new List<Action<ConfigNode>>
        {
            craft => Module(craft, "tank_3", 1).SetValue("thrustPercentage", "50"),
            craft => Module(craft, "tank_3", 1).GetNode("ACTIONS").GetNode("ActivateAction").SetValue("actionGroup", "Stage"),
            craft => Part(craft, "pod_1").RemoveValues("link"),
            craft => Part(craft, "tank_2").SetValue("attm", "0"),
            craft => Part(craft, "tank_3").RemoveNode(Resource(craft, "tank_3", "MonoPropellant")),
            craft => Resource(craft, "tank_3", "LiquidFuel").SetValue("amount", "80.0000001"),
            craft => craft.RemoveNode(Part(craft, "tank_3")),
            craft => { ConfigNode tank = Part(craft, "tank_2"); craft.RemoveNode(tank); craft.AddNode(tank); },
        };
        foreach (Action<ConfigNode> breakIt in broken)
        {
            ConfigNode actual = expected.CreateCopy();
            breakIt(actual);
            Assert.Throws<InvalidOperationException>(() => PartTextPatch.VerifyReload(expected, actual, before));
        }
    }

    [Fact]
    public void TypedValuesFollowTheFieldType()
    {
        // An empty string is valid. A bool needs a word, not "1", and a char takes exactly one
        // character.
        Assert.True(PartTextPatch.ValidTypedValue(typeof(string), ""));
        Assert.True(PartTextPatch.ValidTypedValue(typeof(bool), "false"));
        Assert.False(PartTextPatch.ValidTypedValue(typeof(bool), "1"));
        Assert.True(PartTextPatch.ValidTypedValue(typeof(char), "x"));
        Assert.False(PartTextPatch.ValidTypedValue(typeof(char), "xy"));
        // float rejects 1e39, which double accepts. double still rejects Infinity.
        Assert.False(PartTextPatch.ValidTypedValue(typeof(float), "1e39"));
        Assert.True(PartTextPatch.ValidTypedValue(typeof(double), "1e39"));
        Assert.False(PartTextPatch.ValidTypedValue(typeof(double), "Infinity"));
        // The flags enum KSPActionGroup takes comma-separated names and the number 64 but not 65.
        // SymmetryMethod rejects combinations and lowercase names.
        Assert.True(PartTextPatch.ValidTypedValue(typeof(KSPActionGroup), "Stage, Abort"));
        Assert.False(PartTextPatch.ValidTypedValue(typeof(SymmetryMethod), "Radial, Mirror"));
        Assert.True(PartTextPatch.ValidTypedValue(typeof(KSPActionGroup), "64"));
        Assert.False(PartTextPatch.ValidTypedValue(typeof(KSPActionGroup), "65"));
        Assert.False(PartTextPatch.ValidTypedValue(typeof(SymmetryMethod), "radial"));
        // Vectors may be written in parentheses. Color rejects three numbers, and a NaN component
        // fails.
        Assert.True(PartTextPatch.ValidTypedValue(typeof(Vector3), "(1, 2, 3)"));
        Assert.True(PartTextPatch.ValidTypedValue(typeof(Quaternion), "0,0,0,1"));
        Assert.False(PartTextPatch.ValidTypedValue(typeof(Color), "1,1,1"));
        Assert.False(PartTextPatch.ValidTypedValue(typeof(Vector2), "1,NaN"));
        // int is limited to its exact range and rejects fractions. uint rejects negatives, and
        // decimal is not accepted at all.
        Assert.True(PartTextPatch.ValidTypedValue(typeof(int), "-2147483648"));
        Assert.False(PartTextPatch.ValidTypedValue(typeof(int), "2147483648"));
        Assert.False(PartTextPatch.ValidTypedValue(typeof(int), "1.5"));
        Assert.False(PartTextPatch.ValidTypedValue(typeof(uint), "-1"));
        Assert.False(PartTextPatch.ValidTypedValue(typeof(decimal), "1"));
    }
}
