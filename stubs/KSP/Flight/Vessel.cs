// Stand-in for the game's assembly (Assembly-CSharp): the flight scene's vessel, a launched craft built from its file.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class Vessel : MonoBehaviour {
    public string vesselName = "";
    public Part rootPart;
    public List<Part> parts = new List<Part>();

    // A launched vessel stands on the launch pad: its parts' modules start as pre-launch and landed.
    public PartModule.StartState StartState { get { return PartModule.StartState.PreLaunch | PartModule.StartState.Landed; } }

    // Host hook, the flight scene's start of a launch: the craft file's parts, each from its prefab with its saved
    // modules, become one vessel on the root part; they start in the next frame. Null when the craft does not load.
    public static Vessel Launch(string craftPath) {
        ShipConstruct ship = ShipConstruction.LoadShip(craftPath);
        Part root = ship == null ? null : ship.parts.FirstOrDefault(p => p.parent == null);
        if (root == null) return null;
        Vessel vessel = root.gameObject.AddComponent<Vessel>();
        vessel.vesselName = ship.shipName;
        vessel.rootPart = root;
        vessel.parts = ship.parts;
        foreach (Part part in ship.parts) part.vessel = vessel;
        return vessel;
    }
}
