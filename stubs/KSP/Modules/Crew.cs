// Stand-in for the game's crew and game state: kerbals, their logs, the roster, the running game and its save, crew manifests and the universal clock.
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

public class ProtoCrewMember
{
    public enum RosterStatus { Available, Assigned, Dead, Missing }
    public enum KerbalType { Crew, Applicant, Unowned, Tourist }
    public enum KerbalSuit { Default, Vintage, Future, Slim }

    public string name = "";
    public KerbalType type = KerbalType.Crew;
    public string trait = "";
    public KerbalSuit suit = KerbalSuit.Default;
    public float experience;
    public int experienceLevel;
    public int seatIdx = -1;
    public double UTaR = double.NaN;
    public double inactiveTimeEnd;
    public FlightLog careerLog = new FlightLog();
    public FlightLog flightLog = new FlightLog();
    private RosterStatus _rosterStatus = RosterStatus.Available;
    private bool _inactive;

    public ProtoCrewMember(KerbalType type, string name) { this.type = type; this.name = name ?? ""; }
    public ProtoCrewMember(ConfigNode node) { Load(node); }

    public string displayName { get { return name; } }
    public string SpritePath { get; set; } = "";
    public RosterStatus rosterStatus {
        get { return _rosterStatus; }
        set {
            RosterStatus previous = _rosterStatus;
            _rosterStatus = value;
            if (previous != value) GameEvents.onKerbalStatusChanged.Fire(this, previous, value);
        }
    }
    public bool inactive { get { return _inactive; } set { _inactive = value; } }

    public string GetKerbalIconSuitPath() {
        string path = type == KerbalType.Tourist ? "kerbalicon_tourist" : "kerbalicon_suit";
        return suit == KerbalSuit.Default ? path : path + "_" + suit.ToString().ToLowerInvariant();
    }

    public void Save(ConfigNode node) {
        node.AddValue("name", name);
        node.AddValue("type", type.ToString());
        node.AddValue("trait", trait);
        node.AddValue("suit", suit.ToString());
        node.AddValue("state", _rosterStatus.ToString());
        node.AddValue("inactive", _inactive.ToString());
        node.AddValue("inactiveTimeEnd", inactiveTimeEnd.ToString("R", CultureInfo.InvariantCulture));
        node.AddValue("UTaR", UTaR.ToString("R", CultureInfo.InvariantCulture));
        node.AddValue("idx", seatIdx.ToString(CultureInfo.InvariantCulture));
        node.AddValue("experience", experience.ToString("R", CultureInfo.InvariantCulture));
        node.AddValue("experienceLevel", experienceLevel.ToString(CultureInfo.InvariantCulture));
        careerLog.Save(node.AddNode("CAREER_LOG"));
        flightLog.Save(node.AddNode("FLIGHT_LOG"));
    }

    void Load(ConfigNode node) {
        name = node.GetValue("name") ?? "";
        type = ParseEnum(node.GetValue("type"), KerbalType.Crew);
        trait = node.GetValue("trait") ?? "";
        suit = ParseEnum(node.GetValue("suit"), KerbalSuit.Default);
        _rosterStatus = ParseEnum(node.GetValue("state"), RosterStatus.Available);
        bool.TryParse(node.GetValue("inactive"), out _inactive);
        inactiveTimeEnd = ParseDouble(node.GetValue("inactiveTimeEnd"), 0d);
        UTaR = ParseDouble(node.GetValue("UTaR"), double.NaN);
        int number;
        if (int.TryParse(node.GetValue("idx"), NumberStyles.Integer, CultureInfo.InvariantCulture, out number)) seatIdx = number;
        experience = (float)ParseDouble(node.GetValue("experience"), 0d);
        if (int.TryParse(node.GetValue("experienceLevel"), NumberStyles.Integer, CultureInfo.InvariantCulture, out number)) experienceLevel = number;
        careerLog = new FlightLog();
        flightLog = new FlightLog();
        ConfigNode log = node.GetNode("CAREER_LOG");
        if (log != null) careerLog.Load(log);
        log = node.GetNode("FLIGHT_LOG");
        if (log != null) flightLog.Load(log);
    }

    internal static T ParseEnum<T>(string text, T fallback) where T : struct {
        T value;
        return text != null && Enum.TryParse(text, out value) ? value : fallback;
    }
    internal static double ParseDouble(string text, double fallback) {
        double value;
        return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value) ? value : fallback;
    }
}

public class FlightLog
{
    public class Entry
    {
        public int flight;
        public string type;
        public string target;
        public Entry(int flight, string type, string target) { this.flight = flight; this.type = type; this.target = target; }
    }

    public List<Entry> Entries = new List<Entry>();
    public int Flight;

    // An entry is saved as "<flight> = <type>,<target>", the target left out when empty.
    public void Save(ConfigNode node) {
        node.AddValue("flight", Flight.ToString(CultureInfo.InvariantCulture));
        foreach (Entry entry in Entries)
            node.AddValue(entry.flight.ToString(CultureInfo.InvariantCulture), string.IsNullOrEmpty(entry.target) ? entry.type : entry.type + "," + entry.target);
    }
    public void Load(ConfigNode node) {
        Entries.Clear();
        foreach (ConfigNode.Value item in node.values) {
            int number;
            if (!int.TryParse(item.name, NumberStyles.Integer, CultureInfo.InvariantCulture, out number)) continue;
            string text = item.value ?? "";
            int comma = text.IndexOf(',');
            Entries.Add(comma < 0 ? new Entry(number, text, "") : new Entry(number, text.Substring(0, comma), text.Substring(comma + 1)));
        }
        int flight;
        if (int.TryParse(node.GetValue("flight"), NumberStyles.Integer, CultureInfo.InvariantCulture, out flight)) Flight = flight;
    }
}

public class KerbalRoster
{
    readonly List<ProtoCrewMember> kerbals = new List<ProtoCrewMember>();

    public int Count { get { return kerbals.Count; } }
    public ProtoCrewMember this[int index] { get { return kerbals[index]; } }
    public ProtoCrewMember this[string name] { get { return kerbals.Find(k => k.name == name); } }
    public IEnumerable<ProtoCrewMember> Crew { get { return Kerbals(ProtoCrewMember.KerbalType.Crew); } }

    public IEnumerable<ProtoCrewMember> Kerbals(ProtoCrewMember.KerbalType type, params ProtoCrewMember.RosterStatus[] status) {
        foreach (ProtoCrewMember kerbal in kerbals.ToArray())
            if (kerbal.type == type && (status == null || status.Length == 0 || Array.IndexOf(status, kerbal.rosterStatus) >= 0)) yield return kerbal;
    }

    public void AddCrewMember(ProtoCrewMember kerbal) {
        if (kerbal == null || kerbals.Contains(kerbal)) return;
        kerbals.Add(kerbal);
        GameEvents.onKerbalAdded.Fire(kerbal);
    }
    public bool Remove(ProtoCrewMember kerbal) {
        if (!kerbals.Remove(kerbal)) return false;
        GameEvents.onKerbalRemoved.Fire(kerbal);
        return true;
    }

    public void Save(ConfigNode node) {
        foreach (ProtoCrewMember kerbal in kerbals) kerbal.Save(node.AddNode("KERBAL"));
    }
    public void Load(ConfigNode node) {
        kerbals.Clear();
        foreach (ConfigNode child in node.GetNodes("KERBAL")) kerbals.Add(new ProtoCrewMember(child));
    }
}

public class GameParameters
{
    public class DifficultyParams
    {
        public double RespawnTimer = 7200d;
    }

    /// <summary>
    /// Only the respawn timer of the difficulty settings is modelled here, whereas the game's
    /// GameParameters holds many more groups of settings, which Load and Save skip in this stub.
    /// </summary>
    public DifficultyParams Difficulty = new DifficultyParams();

    public void Save(ConfigNode node) {
        node.AddNode("DIFFICULTY").AddValue("RespawnTimer", Difficulty.RespawnTimer.ToString("R", CultureInfo.InvariantCulture));
    }
    public void Load(ConfigNode node) {
        ConfigNode difficulty = node.GetNode("DIFFICULTY");
        if (difficulty != null) Difficulty.RespawnTimer = ProtoCrewMember.ParseDouble(difficulty.GetValue("RespawnTimer"), Difficulty.RespawnTimer);
    }
}

public class Game
{
    public string Title = "";
    public KerbalRoster CrewRoster = new KerbalRoster();
    public GameParameters Parameters = new GameParameters();

    public Game() { }
    // Takes the root of a persistent.sfs (holding GAME) or the GAME node itself.
    public Game(ConfigNode root) {
        // Only Title, PARAMETERS and ROSTER are read, whereas the game's Game also loads the
        // flight state, scenarios and other nodes of a save.
        ConfigNode node = root.GetNode("GAME") ?? root;
        Title = node.GetValue("Title") ?? "";
        ConfigNode child = node.GetNode("PARAMETERS");
        if (child != null) Parameters.Load(child);
        child = node.GetNode("ROSTER");
        if (child != null) CrewRoster.Load(child);
    }

    public void Save(ConfigNode root) {
        // Only these three parts are written, so other nodes of a loaded save do not come back out
        // of Save.
        ConfigNode node = root.AddNode("GAME");
        node.AddValue("Title", Title);
        Parameters.Save(node.AddNode("PARAMETERS"));
        CrewRoster.Save(node.AddNode("ROSTER"));
    }
}

public class PartCrewManifest
{
    public uint PartID;
    public AvailablePart PartInfo;
    public string[] partCrew;

    public PartCrewManifest(AvailablePart info, uint id, int capacity) {
        PartInfo = info; PartID = id; partCrew = new string[Math.Max(0, capacity)];
    }
}

public class VesselCrewManifest
{
    readonly List<PartCrewManifest> parts = new List<PartCrewManifest>();

    public static VesselCrewManifest CloneOf(VesselCrewManifest original, bool copyCrew) {
        var copy = new VesselCrewManifest();
        if (original == null) return copy;
        foreach (PartCrewManifest part in original.parts) {
            var item = new PartCrewManifest(part.PartInfo, part.PartID, part.partCrew.Length);
            if (copyCrew) Array.Copy(part.partCrew, item.partCrew, part.partCrew.Length);
            copy.parts.Add(item);
        }
        return copy;
    }

    // One entry per crewable PART of a craft, its id taken from "part = <name>_<craftID>".
    public static VesselCrewManifest FromConfigNode(ConfigNode craft) {
        var manifest = new VesselCrewManifest();
        foreach (ConfigNode node in craft.GetNodes("PART")) {
            string value = node.GetValue("part") ?? "";
            int split = value.LastIndexOf('_');
            uint id;
            if (split < 0 || !uint.TryParse(value.Substring(split + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out id)) continue;
            AvailablePart info = PartLoader.getPartInfoByName(value.Substring(0, split));
            if (info == null || info.partPrefab == null || info.partPrefab.CrewCapacity <= 0) continue;
            var part = new PartCrewManifest(info, id, info.partPrefab.CrewCapacity);
            string[] crew = node.GetValues("crew");
            for (int i = 0; i < crew.Length && i < part.partCrew.Length; i++) part.partCrew[i] = crew[i];
            manifest.parts.Add(part);
        }
        return manifest;
    }

    // The craft's crewable parts, each keeping its old seats when the filter accepts the old entry.
    public VesselCrewManifest UpdateCrewForVessel(ConfigNode craft, Func<PartCrewManifest, bool> keep) {
        VesselCrewManifest updated = FromConfigNode(craft);
        foreach (PartCrewManifest part in updated.parts) {
            PartCrewManifest old = parts.Find(p => p.PartID == part.PartID);
            if (old == null || (keep != null && !keep(old))) continue;
            Array.Copy(old.partCrew, part.partCrew, Math.Min(old.partCrew.Length, part.partCrew.Length));
        }
        return updated;
    }
}

public class SpaceCenterCrew : MonoBehaviour
{
}

public class Planetarium : MonoBehaviour
{
    public static Planetarium fetch;
    public double time;

    void Awake() { fetch = this; }

    public static double GetUniversalTime() {
        if (fetch == null) fetch = FindObjectOfType<Planetarium>();
        return fetch == null ? 0d : fetch.time;
    }
}
