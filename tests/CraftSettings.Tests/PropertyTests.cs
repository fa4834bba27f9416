/*
 * Checks the property-override, resource-editing, unit-conversion and crew-revival rules of
 * CraftSettings, partly as pure functions and partly through real parts, modules, editor windows
 * and a Game roster. Part-level tests build parts with NewPart and AddResource. Tests that save or
 * load modules call InstallOverrides first, so the override hooks are in place before Save or Load
 * runs. Crew tests run inside InEditor, which sets the scene, the current game and the clock and
 * restores them afterwards. The class shares the "Engine" collection, so these tests never run in
 * parallel with other tests that change the same static engine state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using CraftSettings;
using UnityEngine;
using Xunit;

/// <summary>
/// Tests in the same collection run one after another, which keeps Host, HighLogic and the culture
/// changes below from leaking between tests.
/// </summary>
[Collection("Engine")]
public class PropertyTests
{
    /// <summary>
    /// Builds a bare Part on a fresh GameObject and adds each named module in the given order, so
    /// Modules[0] is the first name passed.
    /// </summary>
    static Part NewPart(params string[] modules)
    {
        var part = new GameObject("part").AddComponent<Part>();
        foreach (string module in modules) part.AddModule(module);
        return part;
    }

    /// <summary>
    /// Adds a resource the way a craft file would, as a RESOURCE node carrying name, amount and
    /// maxAmount, and returns what part.AddResource returns.
    /// </summary>
    static PartResource AddResource(Part part, string name, double amount, double capacity)
    {
        var node = new ConfigNode("RESOURCE");
        node.AddValue("name", name);
        node.AddValue("amount", amount);
        node.AddValue("maxAmount", capacity);
        return part.AddResource(node);
    }

    /// <summary>
    /// Installing is separate from being ready, so the Error text becomes the assertion message and
    /// shows why the install did not take hold.
    /// </summary>
    static void InstallOverrides()
    {
        PropertyOverrides.Install();
        Assert.True(PropertyOverrides.Ready, PropertyOverrides.Error);
    }

    /// <summary>
    /// Switches to a culture whose decimal separator is a comma. This proves TryNumber reads only
    /// the invariant form: "1.5" gives 1.5, while "1,5", NaN and both infinities are refused.
    /// </summary>
    [Fact]
    public void TryNumberReadsInvariantFiniteNumbersOnly()
    {
        var culture = Thread.CurrentThread.CurrentCulture;
        try
        {
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            Assert.True(PropertyOverrides.TryNumber("1.5", out double number));
            Assert.Equal(1.5, number);
            Assert.False(PropertyOverrides.TryNumber("1,5", out _));
            Assert.False(PropertyOverrides.TryNumber("NaN", out _));
            Assert.False(PropertyOverrides.TryNumber("Infinity", out _));
            Assert.False(PropertyOverrides.TryNumber("-Infinity", out _));
        }
        finally { Thread.CurrentThread.CurrentCulture = culture; }
    }

    /// <summary>
    /// Arguments are (amount, capacity): 100 in 100 is allowed, 100 in 100.5 is refused, and a
    /// non-finite amount or capacity is always refused.
    /// </summary>
    [Fact]
    public void ResourceAmountMayNotExceedCapacityOrBeNonFinite()
    {
        Assert.True(PropertyOverrides.ValidResourceAmount(100, 100));
        Assert.False(PropertyOverrides.ValidResourceAmount(100, 100.5));
        Assert.False(PropertyOverrides.ValidResourceAmount(double.NaN, 1));
        Assert.False(PropertyOverrides.ValidResourceAmount(double.PositiveInfinity, 1));
        Assert.False(PropertyOverrides.ValidResourceAmount(100, double.NaN));
    }

    /// <summary>
    /// Each field type has its own parse rule. An int accepts "3.0" but refuses a fraction with
    /// FormatException, and "3e10" is also a FormatException because 30,000,000,000 is beyond int's
    /// range of about 2.1e9. A float refuses "1e39" with OverflowException, since the float maximum
    /// is about 3.4e38. A long is not a handled type and raises InvalidOperationException.
    /// </summary>
    [Fact]
    public void ParseValueConvertsDraftTextToTheFieldType()
    {
        Assert.Equal("a,b", PropertyOverrides.ParseValue("a,b", typeof(string)));
        Assert.Equal(true, PropertyOverrides.ParseValue("True", typeof(bool)));
        Assert.Equal(2.5f, PropertyOverrides.ParseValue("2.5", typeof(float)));
        Assert.Equal(2.5d, PropertyOverrides.ParseValue("2.5", typeof(double)));
        Assert.Equal(3, PropertyOverrides.ParseValue("3.0", typeof(int)));
        Assert.Throws<FormatException>(() => PropertyOverrides.ParseValue("3.5", typeof(int)));
        Assert.Throws<FormatException>(() => PropertyOverrides.ParseValue("3e10", typeof(int)));
        Assert.Throws<OverflowException>(() => PropertyOverrides.ParseValue("1e39", typeof(float)));
        Assert.Throws<FormatException>(() => PropertyOverrides.ParseValue("abc", typeof(double)));
        Assert.Throws<InvalidOperationException>(() => PropertyOverrides.ParseValue("1", typeof(long)));
    }

    /// <summary>
    /// A Vector2 needs exactly two comma-separated floats. An out-of-range component gives
    /// FormatException here, while a bare float gives OverflowException.
    /// </summary>
    [Fact]
    public void ParseValueReadsVector2AsTwoFloatsWithinRange()
    {
        Assert.Equal(new Vector2(-1.5f, 2f), PropertyOverrides.ParseValue("-1.5,2", typeof(Vector2)));
        Assert.Throws<FormatException>(() => PropertyOverrides.ParseValue("1", typeof(Vector2)));
        Assert.Throws<FormatException>(() => PropertyOverrides.ParseValue("1,2,3", typeof(Vector2)));
        Assert.Throws<FormatException>(() => PropertyOverrides.ParseValue("1e39,0", typeof(Vector2)));
    }

    /// <summary>
    /// Runs under a comma-decimal culture. Format and ParseValue must round-trip every supported
    /// type, including a near-minimum float component (-3.4E+38) and a double such as 2.675 that
    /// has no exact binary form.
    /// </summary>
    [Fact]
    public void TypedValuesSurviveFormatAndParseUnderAnyCulture()
    {
        var culture = Thread.CurrentThread.CurrentCulture;
        try
        {
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            foreach (var typed in new[] { Tuple.Create("0.1", typeof(float)), Tuple.Create("2.675", typeof(double)), Tuple.Create("-7", typeof(int)), Tuple.Create("0.1,-3.4E+38", typeof(Vector2)) })
            {
                object value = PropertyOverrides.ParseValue(typed.Item1, typed.Item2);
                Assert.Equal(value, PropertyOverrides.ParseValue(PropertyOverrides.Format(value), typed.Item2));
            }
        }
        finally { Thread.CurrentThread.CurrentCulture = culture; }
    }

    /// <summary>
    /// Engine-related modules switch on and off together. The false list shows that a name only
    /// containing "Engines", "FX" or "Module" text is not enough.
    /// </summary>
    [Fact]
    public void EngineRelatedModulesAreSwitchedTogetherButCargoAndThrottleFxAreNot()
    {
        foreach (string name in new[] { "ModuleEngines", "ModuleEnginesFX", "MultiModeEngine", "ModuleGimbal", "ModuleAlternator", "ModuleSurfaceFX", "ModuleAnimateHeat" })
            Assert.True(PropertyOverrides.EngineRelatedName(name), name);
        foreach (string name in new[] { "FXModuleAnimateThrottle", "ModuleEnginesCargo", "ModuleCargoBay", "ModuleDecouple" })
            Assert.False(PropertyOverrides.EngineRelatedName(name), name);
    }

    /// <summary>
    /// The symmetry list holds a null, the selected part itself and a repeated left. The result is
    /// the selected part alone when symmetry is off, and otherwise [selected, left, right] with the
    /// nulls and repeats dropped.
    /// </summary>
    [Fact]
    public void EditTargetsPutTheSelectedPartFirstAndDropNullsAndDuplicates()
    {
        Part selected = NewPart(), left = NewPart(), right = NewPart();
        selected.symmetryCounterparts = new List<Part> { left, null, selected, right, left };
        Assert.Equal(new[] { selected }, PropertyOverrides.EditTargets(selected, false));
        Assert.Equal(new[] { selected, left, right }, PropertyOverrides.EditTargets(selected, true));
    }

    /// <summary>
    /// Argument order is (part, name, capacity, amount). The first call creates a missing resource
    /// with capacity 200 and amount 50, and flow is on. The second call edits the same PartResource
    /// instance in place.
    /// </summary>
    [Fact]
    public void ResourceAmountsAddAMissingResourceAndRefuseAnAmountOverCapacity()
    {
        Part part = NewPart();
        PropertyOverrides.SetResourceAmounts(part, "Ore", 200, 50);
        PartResource ore = part.Resources.Get("Ore");
        Assert.Equal(200, ore.maxAmount);
        Assert.Equal(50, ore.amount);
        Assert.True(ore.flowState);
        PropertyOverrides.SetResourceAmounts(part, "Ore", 80, 0);
        Assert.Same(ore, part.Resources.Get("Ore"));
        Assert.Equal(80, ore.maxAmount);
        Assert.False(ore.flowState);
        // An amount of 11 in a capacity of 10 throws, and the assertion after it shows that the
        // earlier amount of 0 is left unchanged.
        Assert.Throws<ArgumentOutOfRangeException>(() => PropertyOverrides.SetResourceAmounts(part, "Ore", 10, 11));
        Assert.Equal(0, ore.amount);
        // Removal must clear both the Resources list and the SimulationResources list, or a stale
        // entry would stay in one of them.
        PropertyOverrides.RemoveResource(part, "Ore");
        Assert.Null(part.Resources.Get("Ore"));
        Assert.Null(part.SimulationResources.Get("Ore"));
    }

    /// <summary>
    /// Saving twice into the same node must still leave a single override block, so a repeated save
    /// does not stack FIELD entries. The value 40f is written in invariant form as "40".
    /// </summary>
    [Fact]
    public void EditedFieldIsWrittenIntoTheCraftOnceAndWinsOnLoad()
    {
        InstallOverrides();
        var source = (ModuleDecouple)NewPart("ModuleDecouple").Modules[0];
        PropertyOverrides.SetField(source, source.Fields["ejectionForcePercent"], 40f);
        var node = new ConfigNode("MODULE");
        source.Save(node);
        source.Save(node);
        ConfigNode[] saved = node.GetNodes("CRAFTSETTINGS_PROPERTIES");
        Assert.Single(saved);
        ConfigNode field = saved[0].GetNode("FIELD");
        Assert.Equal("ejectionForcePercent", field.GetValue("name"));
        Assert.Equal("40", field.GetValue("value"));

        // The plain field in the node is changed to 100 to prove that, on load, the saved override
        // (40) wins over the module's own value. The override is then written again on the next
        // save.
        node.SetValue("ejectionForcePercent", "100");
        var copy = (ModuleDecouple)NewPart("ModuleDecouple").Modules[0];
        copy.Load(node);
        Assert.Equal(40f, copy.ejectionForcePercent);
        var again = new ConfigNode("MODULE");
        copy.Save(again);
        Assert.Equal("40", again.GetNode("CRAFTSETTINGS_PROPERTIES").GetNode("FIELD").GetValue("value"));
    }

    /// <summary>
    /// Parachutes store their switch as moduleEnabled and engines store theirs as engineEnabled,
    /// and neither key leaks into the other's block.
    /// </summary>
    [Fact]
    public void ParachuteAndEngineSwitchesAreSavedUnderTheirOwnKeysAndRestoredOnLoad()
    {
        InstallOverrides();
        var parachute = (ModuleParachute)NewPart("ModuleParachute").Modules[0];
        PropertyOverrides.SetParachuteEnabled(parachute, false);
        var chuteNode = new ConfigNode("MODULE");
        parachute.Save(chuteNode);
        ConfigNode chuteOverride = chuteNode.GetNode("CRAFTSETTINGS_PROPERTIES");
        Assert.Equal("False", chuteOverride.GetValue("moduleEnabled"));
        Assert.Null(chuteOverride.GetValue("engineEnabled"));

        var engine = (ModuleEngines)NewPart("ModuleEngines").Modules[0];
        PropertyOverrides.SetEngineEnabled(engine, false);
        Assert.False(PropertyOverrides.IsEngineEnabled(engine.part));
        var engineNode = new ConfigNode("MODULE");
        engine.Save(engineNode);
        Assert.Equal("False", engineNode.GetNode("CRAFTSETTINGS_PROPERTIES").GetValue("engineEnabled"));

        // The stock isEnabled value in the node is forced to True. Loading must still apply the
        // saved engineEnabled=False, which turns off both isEnabled and stagingEnabled.
        engineNode.SetValue("isEnabled", "True");
        var loaded = (ModuleEngines)NewPart("ModuleEngines").Modules[0];
        loaded.Load(engineNode);
        Assert.False(loaded.isEnabled);
        Assert.False(loaded.stagingEnabled);
        Assert.False(PropertyOverrides.IsEngineEnabled(loaded.part));
    }

    /// <summary>
    /// A module that already holds an override loads a node with no override block. The old
    /// override must be dropped, or the next save would write back 40 over the loaded 70.
    /// </summary>
    [Fact]
    public void LoadingANodeWithoutOverridesDropsTheOldOverride()
    {
        InstallOverrides();
        var module = (ModuleDecouple)NewPart("ModuleDecouple").Modules[0];
        PropertyOverrides.SetField(module, module.Fields["ejectionForcePercent"], 40f);
        var plain = new ConfigNode("MODULE");
        plain.AddValue("ejectionForcePercent", "70");
        module.Load(plain);
        Assert.Equal(70f, module.ejectionForcePercent);
        var saved = new ConfigNode("MODULE");
        module.Save(saved);
        Assert.Null(saved.GetNode("CRAFTSETTINGS_PROPERTIES"));
    }

    /// <summary>
    /// The saved block mixes an unparseable switch ("maybe"), an unparseable field ("high") and one
    /// good field. Only spreadAngle is applied. deployAltitude keeps 1000, the module stays
    /// enabled, and the bad switch is not saved again.
    /// </summary>
    [Fact]
    public void UnreadableSavedOverridesAreSkippedAndTheRestStillApply()
    {
        InstallOverrides();
        var node = new ConfigNode("MODULE");
        ConfigNode saved = node.AddNode("CRAFTSETTINGS_PROPERTIES");
        saved.AddValue("moduleEnabled", "maybe");
        ConfigNode bad = saved.AddNode("FIELD");
        bad.AddValue("name", "deployAltitude");
        bad.AddValue("value", "high");
        ConfigNode good = saved.AddNode("FIELD");
        good.AddValue("name", "spreadAngle");
        good.AddValue("value", "12");
        var parachute = (ModuleParachute)NewPart("ModuleParachute").Modules[0];
        parachute.Load(node);
        Assert.Equal(1000f, parachute.deployAltitude);
        Assert.Equal(12f, parachute.spreadAngle);
        Assert.True(parachute.isEnabled);
        var again = new ConfigNode("MODULE");
        parachute.Save(again);
        Assert.Null(again.GetNode("CRAFTSETTINGS_PROPERTIES").GetValue("moduleEnabled"));
    }

    /// <summary>
    /// Drives the real editor and the part window through the GUI host, with KSP's root path
    /// pointed at a fresh temp folder so any backup files land there.
    /// </summary>
    [Fact]
    public void NegativeDecouplerForceIsRefusedInThePartWindow()
    {
        // Clicks the field whose control name ends in ":ejectionForcePercent", selects all with
        // Ctrl+A, types the text and presses Return. It then runs two frames so the confirmed edit
        // is processed and redrawn.
        void TypeAndConfirm(string text)
        {
            GUIControlRecord field = GUIHost.LastFrame.SelectMany(w => w.Controls).First(c => c.Name.EndsWith(":ejectionForcePercent"));
            GUIHost.QueueMouseDown(field.Center, 0);
            GUIHost.QueueMouseUp(field.Center, 0);
            Host.Frame();
            GUIHost.QueueKey(KeyCode.A, 'a', EventModifiers.Control);
            foreach (char c in text) GUIHost.QueueKey(KeyCode.None, c);
            GUIHost.QueueKey(KeyCode.Return, '\n');
            Host.Frame();
            Host.Frame();
        }

        string root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        string oldRoot = KSPUtil.ApplicationRootPath;
        try
        {
            Host.Reset();
            KSPUtil.ApplicationRootPath = root;
            Part prefab = NewPart("ModuleDecouple");
            prefab.partInfo = new AvailablePart { name = "Decoupler.1", title = "Decoupler", partPrefab = prefab };
            prefab.gameObject.SetActive(false);
            // The prefab is made inactive first so that spawning clones it the way the editor
            // expects. HostDropOn(null) then places the spawned part as the craft's root.
            EditorDriver.StartEditor(EditorFacility.VAB);
            Host.Frame();
            EditorLogic.fetch.SpawnPart(prefab.partInfo);
            Part part = EditorLogic.SelectedPart;
            Assert.True(EditorLogic.fetch.HostDropOn(null));
            var window = new GameObject("properties").AddComponent<PartPropertyEditor>();
            Host.Frame();
            window.OpenForPart(part, true);
            Host.Frame();
            var decoupler = (ModuleDecouple)part.Modules[0];

            // -5 is refused: the value stays at 100, the localized refusal message is drawn, and
            // no backup folder is created because nothing was applied.
            TypeAndConfirm("-5");
            Assert.Equal(100f, decoupler.ejectionForcePercent);
            Assert.NotNull(GUIHost.Find(L10n.Text("디커플러 강도는 0 이상으로 입력하세요.")));
            Assert.False(Directory.Exists(CraftBackup.BackupFolder));

            // 0 is the smallest accepted value. Applying it writes exactly one craft backup.
            TypeAndConfirm("0");
            Assert.Equal(0f, decoupler.ejectionForcePercent);
            Assert.Single(Directory.GetFiles(CraftBackup.BackupFolder));
        }
        finally
        {
            // Reset comes before the root path is restored so no frame runs against the deleted
            // temp folder.
            Host.Reset();
            KSPUtil.ApplicationRootPath = oldRoot;
            if (Directory.Exists(root)) Directory.Delete(root, true);
        }
    }

    /// <summary>
    /// Row setup normally clamps a float field into its slider range. The engine thrust limiter is
    /// the exception: a stored -50 survives setup while the slider itself shows 0. The decoupler
    /// force of -5 is clamped to 0.
    /// </summary>
    [Fact]
    public void NegativeLimiterIsKeptByTheStockSliderWhileOtherFieldsAreClamped()
    {
        InstallOverrides();
        var engine = (ModuleEngines)NewPart("ModuleEngines").Modules[0];
        engine.thrustPercentage = -50f;
        BaseField limiter = engine.Fields["thrustPercentage"];
        var row = new GameObject("row").AddComponent<UIPartActionFloatRange>();
        row.Setup(null, engine.part, engine, UI_Scene.Editor, limiter.uiControlEditor, limiter);
        Assert.Equal(-50f, engine.thrustPercentage);
        Assert.Equal(0f, row.slider.value);

        var decoupler = (ModuleDecouple)NewPart("ModuleDecouple").Modules[0];
        decoupler.ejectionForcePercent = -5f;
        BaseField force = decoupler.Fields["ejectionForcePercent"];
        var other = new GameObject("row").AddComponent<UIPartActionFloatRange>();
        other.Setup(null, decoupler.part, decoupler, UI_Scene.Editor, force.uiControlEditor, force);
        Assert.Equal(0f, decoupler.ejectionForcePercent);
    }

    /// <summary>
    /// Builds a resource row in the editor scene with no owning window. Setup is where
    /// ResourceEditorSafety must keep the held amount.
    /// </summary>
    static UIPartActionResourceEditor ResourceRow(Part part, PartResource resource)
    {
        var row = new GameObject("resource").AddComponent<UIPartActionResourceEditor>();
        row.Setup(null, part, UI_Scene.Editor, null, resource);
        return row;
    }

    /// <summary>
    /// Setup and a later UpdateItem must neither round the part's amount (33.33, then 12.34) nor
    /// copy it onto the symmetry twin, whose 7 stays. IsSettingUp must be false again once setup
    /// returns.
    /// </summary>
    [Fact]
    public void ResourceWindowSetupAndRefreshKeepTheAmountHeld()
    {
        ResourceEditorSafety.Install();
        Assert.True(ResourceEditorSafety.Ready, ResourceEditorSafety.Error);
        Part part = NewPart(), twin = NewPart();
        PartResource fuel = AddResource(part, "LiquidFuel", 33.33, 100);
        PartResource twinFuel = AddResource(twin, "LiquidFuel", 7, 100);
        part.symmetryCounterparts.Add(twin);
        UIPartActionResourceEditor row = ResourceRow(part, fuel);
        Assert.Equal(33.33, fuel.amount);
        Assert.Equal(7, twinFuel.amount);
        fuel.amount = 12.34;
        row.UpdateItem();
        Assert.Equal(12.34, fuel.amount);
        Assert.Equal(7, twinFuel.amount);
        Assert.False(ResourceEditorSafety.IsSettingUp);
    }

    /// <summary>
    /// The counterparts are a null, a part without LiquidFuel and a twin with capacity 30. A slider
    /// value of 20 reaches the twin unchanged. A typed 40 reaches it as 30, its own capacity.
    /// Turning flow off reaches it too, and the part without the resource is never given one.
    /// </summary>
    [Fact]
    public void ResourceEditsReachOnlyCounterpartsHoldingTheResource()
    {
        ResourceEditorSafety.Install();
        Assert.True(ResourceEditorSafety.Ready, ResourceEditorSafety.Error);
        Part part = NewPart(), twin = NewPart(), empty = NewPart();
        PartResource fuel = AddResource(part, "LiquidFuel", 10, 100);
        PartResource twinFuel = AddResource(twin, "LiquidFuel", 0, 30);
        part.symmetryCounterparts.AddRange(new[] { null, empty, twin });
        UIPartActionResourceEditor row = ResourceRow(part, fuel);
        row.HostSetSlider(20f);
        Assert.Equal(20, twinFuel.amount);
        row.HostType("40");
        Assert.Equal(30, twinFuel.amount);
        row.HostSetFlowState(false);
        Assert.False(twinFuel.flowState);
        Assert.Null(empty.Resources.Get("LiquidFuel"));

        // ApplyExisting returns how many parts it applied to. A null list gives 0, and only parts
        // whose lookup finds the resource are counted and passed to the action.
        Assert.Equal(0, ResourceEditorSafety.ApplyExisting<Part, PartResource>(null, p => null, r => { }));
        var applied = new List<PartResource>();
        Assert.Equal(1, ResourceEditorSafety.ApplyExisting(new[] { null, empty, twin }, p => p.Resources.Get("LiquidFuel"), applied.Add));
        Assert.Equal(new[] { twinFuel }, applied);
    }

    /// <summary>
    /// The flag selects imperial units: 1 tonne is about 2204.62 pounds, Tonnes undoes Mass, and
    /// 3.048 m is 10 ft (0.3048 m per foot). With the flag off, values pass through unchanged.
    /// </summary>
    [Fact]
    public void MassAndLengthConvertBetweenMetricAndImperial()
    {
        Assert.Equal(2204.622621848776, VesselUnits.Mass(1, true), 9);
        Assert.Equal(1.5, VesselUnits.Mass(1.5, false));
        Assert.Equal(3.25, VesselUnits.Tonnes(VesselUnits.Mass(3.25, true), true), 12);
        Assert.Equal(10, VesselUnits.Length(3.048, true), 12);
        Assert.Equal(3.048, VesselUnits.Length(3.048, false));
    }

    /// <summary>
    /// Arguments read as (current mass, target mass, mass per unit, units held). Going from 10 to
    /// 12 t at 0.0001 t per unit needs 2 / 0.0001 = 20000 units. A lower target gives a negative
    /// count, and a non-finite or non-positive target or unit mass is refused.
    /// </summary>
    [Fact]
    public void RequiredXenonUnitsFollowTheTargetAndRefuseBadInput()
    {
        Assert.Equal(20000, VesselMassMath.RequiredUnits(10, 12, 0.0001, 0), 6);
        Assert.True(VesselMassMath.RequiredUnits(12, 10, 0.0001, 30000) < 0);
        foreach (double target in new[] { double.NaN, double.PositiveInfinity, 0, -1 })
            Assert.Throws<ArgumentException>(() => VesselMassMath.RequiredUnits(10, target, 0.0001, 0));
        Assert.Throws<ArgumentException>(() => VesselMassMath.RequiredUnits(10, 12, 0, 0));
        Assert.Throws<ArgumentException>(() => VesselMassMath.RequiredUnits(10, 12, double.NaN, 0));
    }

    /// <summary>
    /// Removal is capped by the units held. From 10 to 9 t would need -10000 units, but with 0 held
    /// the result is 0, and with 500 held it is -500.
    /// </summary>
    [Fact]
    public void RequiredXenonUnitsRemoveNoMoreThanTheCraftHolds()
    {
        Assert.Equal(0d, VesselMassMath.RequiredUnits(10, 9, 0.0001, 0));
        Assert.Equal(-500d, VesselMassMath.RequiredUnits(10, 9, 0.0001, 500), 6);
    }

    /// <summary>
    /// Names each kerbal "Kerbal" plus the roster count so names stay unique in one game. UTaR
    /// defaults to NaN, meaning no respawn time is set.
    /// </summary>
    static ProtoCrewMember Crew(Game game, ProtoCrewMember.RosterStatus status, double utar = double.NaN, ProtoCrewMember.KerbalType type = ProtoCrewMember.KerbalType.Crew)
    {
        var crew = new ProtoCrewMember(type, "Kerbal" + game.CrewRoster.Count) { rosterStatus = status, UTaR = utar };
        game.CrewRoster.AddCrewMember(crew);
        return crew;
    }

    /// <summary>
    /// Sets a Planetarium clock at the given time, the editor scene and the given game for the
    /// body's run. The finally block restores the scene and game, clears Planetarium.fetch and
    /// destroys the clock, even when the body fails.
    /// </summary>
    static void InEditor(Game game, double now, Action body)
    {
        GameScenes scene = HighLogic.LoadedScene;
        Game current = HighLogic.CurrentGame;
        var clock = new GameObject("clock").AddComponent<Planetarium>();
        clock.time = now;
        Planetarium.fetch = clock;
        try
        {
            HighLogic.LoadedScene = GameScenes.EDITOR;
            HighLogic.CurrentGame = game;
            body();
        }
        finally
        {
            HighLogic.LoadedScene = scene;
            HighLogic.CurrentGame = current;
            Planetarium.fetch = null;
            UnityEngine.Object.DestroyImmediate(clock.gameObject);
        }
    }

    /// <summary>
    /// Dead crew count as dead, but Dead tourists do not. A Missing kerbal counts only when it has
    /// a respawn time and its flight log ends in "Die"; one ending in "Recover", and one with no
    /// timer, are left out.
    /// </summary>
    [Fact]
    public void OnlyCrewKilledInActionAreListedAsDead()
    {
        var game = new Game();
        InEditor(game, 1000, () =>
        {
            ProtoCrewMember dead = Crew(game, ProtoCrewMember.RosterStatus.Dead);
            Crew(game, ProtoCrewMember.RosterStatus.Available);
            Crew(game, ProtoCrewMember.RosterStatus.Dead, type: ProtoCrewMember.KerbalType.Tourist);
            ProtoCrewMember lost = Crew(game, ProtoCrewMember.RosterStatus.Missing, 5000);
            lost.flightLog.Entries.Add(new FlightLog.Entry(2, "Die", ""));
            ProtoCrewMember noProof = Crew(game, ProtoCrewMember.RosterStatus.Missing, 5000);
            noProof.flightLog.Entries.Add(new FlightLog.Entry(2, "Recover", ""));
            ProtoCrewMember noTimer = Crew(game, ProtoCrewMember.RosterStatus.Missing);
            noTimer.flightLog.Entries.Add(new FlightLog.Entry(2, "Die", ""));
            Assert.Equal(new[] { dead, lost }, KerbalRevival.DeadCrew(game));
        });
    }

    /// <summary>
    /// When the career log and the flight log disagree at the same flight number 3, the flight log
    /// entry decides, so only the kerbal whose flight log says "Die" is listed.
    /// </summary>
    [Fact]
    public void OnEqualFlightNumbersTheFlightLogEntryDecides()
    {
        var game = new Game();
        InEditor(game, 1000, () =>
        {
            ProtoCrewMember recovered = Crew(game, ProtoCrewMember.RosterStatus.Missing, 5000);
            recovered.careerLog.Entries.Add(new FlightLog.Entry(3, "Die", ""));
            recovered.flightLog.Entries.Add(new FlightLog.Entry(3, "Recover", ""));
            ProtoCrewMember died = Crew(game, ProtoCrewMember.RosterStatus.Missing, 5000);
            died.careerLog.Entries.Add(new FlightLog.Entry(3, "Recover", ""));
            died.flightLog.Entries.Add(new FlightLog.Entry(3, "Die", ""));
            Assert.Equal(new[] { died }, KerbalRevival.DeadCrew(game));
        });
    }

    /// <summary>
    /// With a respawn timer of 100 at time 1000, an archived death at flight 4 counts only if the
    /// respawn falls within one timer (1050 does, 1200 does not) and the current flight log
    /// continues at flight 5, not 6.
    /// </summary>
    [Fact]
    public void ArchivedDeathCountsOnlyWhileTheRespawnIsWithinOneTimer()
    {
        var game = new Game();
        game.Parameters.Difficulty.RespawnTimer = 100;
        InEditor(game, 1000, () =>
        {
            ProtoCrewMember soon = Crew(game, ProtoCrewMember.RosterStatus.Missing, 1050);
            ProtoCrewMember later = Crew(game, ProtoCrewMember.RosterStatus.Missing, 1200);
            ProtoCrewMember wrongFlight = Crew(game, ProtoCrewMember.RosterStatus.Missing, 1050);
            foreach (ProtoCrewMember crew in new[] { soon, later, wrongFlight })
                crew.careerLog.Entries.Add(new FlightLog.Entry(4, "Die", ""));
            soon.flightLog.Entries.Add(new FlightLog.Entry(5, "Flight", ""));
            later.flightLog.Entries.Add(new FlightLog.Entry(5, "Flight", ""));
            wrongFlight.flightLog.Entries.Add(new FlightLog.Entry(6, "Flight", ""));
            Assert.Equal(new[] { soon }, KerbalRevival.DeadCrew(game));
        });
    }

    /// <summary>
    /// The backup callback asserts that the kerbal is still Dead when it runs, which proves the
    /// backup is taken before any change. Afterwards the kerbal is Available with UTaR,
    /// inactiveTimeEnd and inactive all cleared.
    /// </summary>
    [Fact]
    public void ReviveWritesTheBackupFirstThenMakesTheKerbalAvailable()
    {
        var game = new Game();
        InEditor(game, 1000, () =>
        {
            ProtoCrewMember crew = Crew(game, ProtoCrewMember.RosterStatus.Dead, 9000);
            crew.inactive = true;
            crew.inactiveTimeEnd = 9000;
            var backups = new List<Game>();
            string path = KerbalRevival.Revive(game, crew, g => { Assert.Equal(ProtoCrewMember.RosterStatus.Dead, crew.rosterStatus); backups.Add(g); return "backup.sfs"; });
            Assert.Equal("backup.sfs", path);
            Assert.Equal(new[] { game }, backups);
            Assert.Equal(ProtoCrewMember.RosterStatus.Available, crew.rosterStatus);
            Assert.Equal(0, crew.UTaR);
            Assert.Equal(0, crew.inactiveTimeEnd);
            Assert.False(crew.inactive);
            Assert.Empty(KerbalRevival.DeadCrew(game));
        });
    }

    /// <summary>
    /// After a revive, the same kerbal is marked Missing again with a timer. The old death at
    /// flight 2 must not list it, but a new "Die" entry at flight 3 must.
    /// </summary>
    [Fact]
    public void ARevivedDeathDoesNotCountAgainButANewDeathDoes()
    {
        var game = new Game();
        InEditor(game, 1000, () =>
        {
            ProtoCrewMember crew = Crew(game, ProtoCrewMember.RosterStatus.Missing, 5000);
            crew.flightLog.Entries.Add(new FlightLog.Entry(2, "Die", ""));
            KerbalRevival.Revive(game, crew, g => "");
            crew.rosterStatus = ProtoCrewMember.RosterStatus.Missing;
            crew.UTaR = 5000;
            Assert.Empty(KerbalRevival.DeadCrew(game));
            crew.flightLog.Entries.Add(new FlightLog.Entry(3, "Die", ""));
            Assert.Equal(new[] { crew }, KerbalRevival.DeadCrew(game));
        });
    }

    /// <summary>
    /// Revive refuses a game that is not current, a kerbal outside the roster, a living kerbal, and
    /// any call outside the editor scene. The backup counter staying at 0 shows each refusal
    /// happens before a backup is written.
    /// </summary>
    [Fact]
    public void ReviveRefusesAnotherGameAStrangerOrALivingKerbalWithoutABackup()
    {
        var game = new Game();
        InEditor(game, 1000, () =>
        {
            ProtoCrewMember alive = Crew(game, ProtoCrewMember.RosterStatus.Available);
            var stranger = new ProtoCrewMember(ProtoCrewMember.KerbalType.Crew, "Stranger") { rosterStatus = ProtoCrewMember.RosterStatus.Dead };
            ProtoCrewMember dead = Crew(game, ProtoCrewMember.RosterStatus.Dead);
            int backups = 0;
            Func<Game, string> backup = g => { backups++; return ""; };
            Assert.Throws<InvalidOperationException>(() => KerbalRevival.Revive(new Game(), dead, backup));
            Assert.Throws<InvalidOperationException>(() => KerbalRevival.Revive(game, stranger, backup));
            Assert.Throws<InvalidOperationException>(() => KerbalRevival.Revive(game, alive, backup));
            HighLogic.LoadedScene = GameScenes.FLIGHT;
            Assert.Throws<InvalidOperationException>(() => KerbalRevival.Revive(game, dead, backup));
            Assert.Equal(0, backups);
            Assert.Equal(ProtoCrewMember.RosterStatus.Dead, dead.rosterStatus);
        });
    }

    /// <summary>
    /// WriteBackup creates its nested folder and names the file with a timestamp and 32 hex digits.
    /// The file loads back as a full Game with its roster intact. Cleanup deletes the random parent
    /// folder so the created folder goes too.
    /// </summary>
    [Fact]
    public void BackupIsAFullSaveNamedBeforeKerbalRevive()
    {
        string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName(), "BackUpKSP");
        try
        {
            var game = new Game();
            game.CrewRoster.AddCrewMember(new ProtoCrewMember(ProtoCrewMember.KerbalType.Crew, "Jeb") { rosterStatus = ProtoCrewMember.RosterStatus.Dead });
            string path = KerbalRevival.WriteBackup(game, folder);
            Assert.Equal(folder, Path.GetDirectoryName(path));
            Assert.Matches(@"^BeforeKerbalRevive_\d{8}_\d{6}_\d{3}_[0-9a-f]{32}\.sfs$", Path.GetFileName(path));
            ConfigNode saved = ConfigNode.Load(path);
            Assert.Equal("Jeb", new Game(saved).CrewRoster[0].name);
        }
        finally { Directory.Delete(Path.GetDirectoryName(folder), true); }
    }
}
