// Stand-in for the player (mouse, keyboard and eyes on the game): typed commands that drive the editor and the
// plug-in through the engine's input and print what the last frame showed.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using KSP.UI.Screens;
using UnityEngine;

namespace GameStart {
    public sealed class Commands {
        const int Settle = 2;
        readonly GameHost host;
        readonly TextWriter output;
        int logMark;

        public Commands(GameHost host, TextWriter output) {
            this.host = host;
            this.output = output;
        }

        public static readonly string Help =
            "load <craft|path> · frames <n> · click <text|tooltip|@x,y> · dclick <text|tooltip|@x,y> · drag [right|middle] [shift|ctrl|alt] <text|@x,y> @x,y · scroll <text|@x,y> <lines> · lclick <part> · rclick <part> · pick <part> · drop [part] · select <part> · where <part> · gizmo <[-]x|y|z> <amount> [shift] | gizmo release · " +
            "delete <part> · panel <parts|actions> · actions [part [item]] · paw · slide <part> <field|resource> <value> · amount <part> <resource> <text> · key [ctrl+|shift+|alt+|cmd+]<KeyCode> · type <text> · mouse <x> <y> · launcher [hover|out] · launch · screen [all] · craft · editor · parts · roster · " +
            "log [n] · quit   (parts: craft id, name_id, name or title, name#n, root, held; GUI coordinates from the top left)";

        // Runs one command line; false when the game should end.
        public bool Run(string line) {
            string raw = (line ?? "").TrimStart().TrimEnd('\r', '\n');
            line = raw.Trim();
            if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal)) return true;
            int space = line.IndexOf(' ');
            string verb = (space < 0 ? line : line.Substring(0, space)).ToLowerInvariant();
            string arg = space < 0 ? "" : line.Substring(space + 1).Trim();
            int mark = host.LogTotal;
            output.WriteLine("> " + line);
            try {
                switch (verb) {
                    case "quit": case "exit": return false;
                    case "help": output.WriteLine(Help); break;
                    case "frames": Frames(arg); break;
                    case "load": Load(arg); break;
                    case "click": Click(arg); break;
                    case "dclick": Click(arg, 2); break;
                    case "drag": Drag(arg); break;
                    case "scroll": Scroll(arg); break;
                    case "lclick": LeftClick(arg); break;
                    case "rclick": RightClick(arg); break;
                    case "pick": Pick(arg); break;
                    case "drop": Drop(arg); break;
                    case "select": Select(arg); break;
                    case "delete": Delete(arg); break;
                    case "gizmo": Gizmo(arg); break;
                    case "where": Where(arg); break;
                    case "key": Key(arg); break;
                    case "type": Type(space < 0 ? "" : raw.Substring(raw.IndexOf(' ') + 1)); break;
                    case "mouse": MouseTo(arg); break;
                    case "launcher": Launcher(arg); break;
                    case "launch": Launch(); break;
                    case "paw": PartWindows(null); break;
                    case "panel": Panel(arg); break;
                    case "actions": Actions(arg); break;
                    case "slide": Slide(arg); break;
                    case "amount": Amount(arg); break;
                    case "screen": Screen(arg); break;
                    case "craft": Craft(); break;
                    case "editor": EditorState(); break;
                    case "parts": Parts(); break;
                    case "roster": Roster(); break;
                    case "log": PrintLog(arg); break;
                    default: output.WriteLine("unknown command; " + Help); break;
                }
            } catch (Exception e) {
                output.WriteLine("error: " + e.GetType().Name + ": " + e.Message);
            }
            if (verb != "log") {
                int count = host.LogFrom(mark).Count(l => l.Kind == "Error" || l.Kind == "Exception");
                if (count > 0) output.WriteLine("(" + count + " error" + (count == 1 ? "" : "s") + " logged; see log)");
            }
            output.Flush();
            return !host.QuitRequested;
        }

        // ---- frames and input ----

        void Frames(string arg) {
            int n;
            if (!int.TryParse(arg, NumberStyles.Integer, CultureInfo.InvariantCulture, out n) || n < 0) n = 1;
            host.Frames(n);
            output.WriteLine("frame " + Time.frameCount);
        }

        static Vector2 InputPoint(Vector2 gui) { return new Vector2(gui.x, UnityEngine.Screen.height - gui.y); }

        void MoveMouse(Vector2 gui) {
            Host.MouseMove(InputPoint(gui));
            GUIHost.SetMousePosition(gui);
        }

        void MouseTo(string arg) {
            string[] items = arg.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);
            float x, y;
            if (items.Length != 2 || !float.TryParse(items[0], NumberStyles.Float, CultureInfo.InvariantCulture, out x) ||
                !float.TryParse(items[1], NumberStyles.Float, CultureInfo.InvariantCulture, out y)) {
                output.WriteLine("usage: mouse <x> <y>");
                return;
            }
            MoveMouse(new Vector2(x, y));
            host.Frames(Settle);
            output.WriteLine("mouse " + Num(x) + "," + Num(y));
        }

        // A point: "@x,y" (GUI coordinates) or the centre of the control showing that text or tooltip.
        bool Point(string text, out Vector2 at, out string what) {
            at = new Vector2(); what = null;
            text = text.Trim();
            if (text.StartsWith("@", StringComparison.Ordinal)) {
                string[] xy = text.Substring(1).Split(',');
                float x, y;
                if (xy.Length == 2 && float.TryParse(xy[0], NumberStyles.Float, CultureInfo.InvariantCulture, out x) &&
                    float.TryParse(xy[1], NumberStyles.Float, CultureInfo.InvariantCulture, out y)) {
                    at = new Vector2(x, y);
                    what = "point";
                    return true;
                }
                output.WriteLine("bad point: " + text + " (use @x,y)");
                return false;
            }
            GUIControlRecord control = GUIHost.Find(text);
            if (control == null) { output.WriteLine("no control: " + text); return false; }
            at = control.Center;
            what = control.Kind + " " + Quote(control.Text) + (control.Tooltip.Length > 0 ? " tip=" + Quote(control.Tooltip) : "");
            return true;
        }

        // A left click: pointer there, button down in one frame, up in the next; a double click is two, the second
        // mouse-down with clickCount 2 as Unity sends it.
        void Click(string text, int count = 1) {
            Vector2 at;
            string what;
            if (!Point(text, out at, out what)) return;
            MoveMouse(at);
            for (int n = 1; n <= count; n++) {
                Host.MouseButton(0, true);
                GUIHost.QueueMouseDown(at, 0, n);
                host.Frames(1);
                Host.MouseButton(0, false);
                GUIHost.QueueMouseUp(at, 0);
                host.Frames(n < count ? 1 : 1 + Settle);
            }
            output.WriteLine((count == 2 ? "double-clicked " : "clicked ") + what + " at " + Num(at.x) + "," + Num(at.y));
        }

        // A left, right or middle drag: down at the first point, moved to the second over four frames, up there; keys held
        // through it (shift, ctrl, alt) go down a frame before the button and up a frame after it.
        void Drag(string arg) {
            int button = 0;
            var held = new List<KeyCode>();
            EventModifiers modifiers = EventModifiers.None, flag;
            KeyCode key;
            string[] words = arg.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            int used = 0;
            for (; used < words.Length; used++) {
                if (words[used].Equals("right", StringComparison.OrdinalIgnoreCase)) button = 1;
                else if (words[used].Equals("middle", StringComparison.OrdinalIgnoreCase)) button = 2;
                else if (Modifier(words[used], out flag, out key)) { modifiers |= flag; held.Add(key); }
                else break;
            }
            arg = string.Join(" ", words.Skip(used));
            int split = arg.LastIndexOf(" @", StringComparison.Ordinal);
            Vector2 from, to;
            string what, unused;
            if (split < 0) { output.WriteLine("usage: drag [right|middle] [shift|ctrl|alt] <text|@x,y> @x,y"); return; }
            if (!Point(arg.Substring(0, split), out from, out what) || !Point(arg.Substring(split + 1), out to, out unused)) return;
            foreach (KeyCode k in held) Host.KeyDown(k);
            MoveMouse(from);
            host.Frames(1);
            Host.MouseButton(button, true);
            GUIHost.QueueMouseDown(from, button, 1, modifiers);
            host.Frames(1);
            for (int i = 1; i <= 4; i++) {
                Vector2 p = new Vector2(from.x + (to.x - from.x) * i / 4f, from.y + (to.y - from.y) * i / 4f);
                Host.MouseMove(InputPoint(p));
                GUIHost.QueueMouseDrag(p, button, modifiers);
                host.Frames(1);
            }
            Host.MouseButton(button, false);
            GUIHost.QueueMouseUp(to, button, modifiers);
            host.Frames(1);
            foreach (KeyCode k in held) Host.KeyUp(k);
            host.Frames(Settle);
            output.WriteLine(new[] { "dragged ", "right-dragged ", "middle-dragged " }[button] + what + " from " + Num(from.x) + "," + Num(from.y) + " to " + Num(to.x) + "," + Num(to.y) +
                (held.Count > 0 ? " with " + modifiers.ToString().Replace(", ", "+").ToLowerInvariant() : ""));
        }

        // The mouse wheel over a point: lines > 0 scroll down (a scroll view moves 20 px a line). IMGUI's wheel event and
        // Input.mouseScrollDelta both get it, with opposite signs as in the engine (Input's y > 0 scrolls up); the pointer
        // comes to rest there a frame before the wheel turns.
        void Scroll(string arg) {
            int split = arg.LastIndexOf(' ');
            float lines;
            Vector2 at;
            string what;
            if (split < 0 || !float.TryParse(arg.Substring(split + 1), NumberStyles.Float, CultureInfo.InvariantCulture, out lines)) { output.WriteLine("usage: scroll <text|@x,y> <lines>"); return; }
            if (!Point(arg.Substring(0, split), out at, out what)) return;
            MoveMouse(at);
            host.Frames(1);
            GUIHost.QueueScroll(at, new Vector2(0f, lines));
            Host.MouseScroll(new Vector2(0f, -lines));
            host.Frames(1 + Settle);
            output.WriteLine("scrolled " + Num(lines) + " over " + what + " at " + Num(at.x) + "," + Num(at.y));
        }

        static readonly Dictionary<string, KeyCode> Aliases = new Dictionary<string, KeyCode>(StringComparer.OrdinalIgnoreCase) {
            { "esc", KeyCode.Escape }, { "enter", KeyCode.Return }, { "del", KeyCode.Delete }, { "space", KeyCode.Space },
            { "up", KeyCode.UpArrow }, { "down", KeyCode.DownArrow }, { "left", KeyCode.LeftArrow }, { "right", KeyCode.RightArrow }
        };

        static bool ParseKey(string name, out KeyCode key) {
            if (Aliases.TryGetValue(name, out key)) return true;
            if (name.Length == 1 && char.IsLetter(name[0])) return Enum.TryParse(name.ToUpperInvariant(), out key);
            if (name.Length == 1 && char.IsDigit(name[0])) return Enum.TryParse("Alpha" + name, out key);
            return Enum.TryParse(name, true, out key) && Enum.IsDefined(typeof(KeyCode), key);
        }

        // The key and its modifiers go down in one frame and up in the next (Input), and the key is one IMGUI KeyDown.
        void Key(string arg) {
            var held = new List<KeyCode>();
            EventModifiers modifiers = EventModifiers.None;
            string[] items = arg.Split('+');
            KeyCode key;
            string last = items[items.Length - 1].Trim();
            if (last.Length == 0 && arg.EndsWith("+", StringComparison.Ordinal)) last = "+";
            for (int i = 0; i < items.Length - 1; i++) {
                EventModifiers flag;
                KeyCode down;
                if (!Modifier(items[i], out flag, out down)) { output.WriteLine("unknown modifier: " + items[i]); return; }
                modifiers |= flag;
                held.Add(down);
            }
            if (!ParseKey(last, out key)) { output.WriteLine("unknown key: " + last); return; }
            foreach (KeyCode k in held) Host.KeyDown(k);
            Host.KeyDown(key);
            Host.KeyUp(key);
            foreach (KeyCode k in held) Host.KeyUp(k);
            GUIHost.QueueKey(key, Character(key, modifiers), modifiers);
            host.Frames(2 + Settle);
            output.WriteLine("key " + (modifiers == EventModifiers.None ? "" : modifiers.ToString().Replace(", ", "+") + "+") + key);
        }

        // A modifier by name: its IMGUI flag and the left key of the pair.
        static bool Modifier(string name, out EventModifiers flag, out KeyCode key) {
            switch (name.Trim().ToLowerInvariant()) {
                case "ctrl": case "control": flag = EventModifiers.Control; key = KeyCode.LeftControl; return true;
                case "shift": flag = EventModifiers.Shift; key = KeyCode.LeftShift; return true;
                case "alt": flag = EventModifiers.Alt; key = KeyCode.LeftAlt; return true;
                case "cmd": case "command": flag = EventModifiers.Command; key = KeyCode.LeftCommand; return true;
                default: flag = EventModifiers.None; key = KeyCode.None; return false;
            }
        }

        static char Character(KeyCode key, EventModifiers modifiers) {
            if ((modifiers & (EventModifiers.Control | EventModifiers.Alt | EventModifiers.Command)) != 0) return '\0';
            bool shift = (modifiers & EventModifiers.Shift) != 0;
            if (key >= KeyCode.A && key <= KeyCode.Z) return (char)((shift ? 'A' : 'a') + (key - KeyCode.A));
            if (key >= KeyCode.Alpha0 && key <= KeyCode.Alpha9 && !shift) return (char)('0' + (key - KeyCode.Alpha0));
            switch (key) {
                case KeyCode.Return: case KeyCode.KeypadEnter: return '\n';
                case KeyCode.Tab: return '\t';
                case KeyCode.Space: return ' ';
                default: return '\0';
            }
        }

        // Each character is an IMGUI KeyDown without a key code, as Unity sends typed text.
        void Type(string text) {
            foreach (char c in text) GUIHost.QueueKey(KeyCode.None, c);
            host.Frames(1 + Settle);
            output.WriteLine("typed " + Quote(text));
        }

        // The toolbar button: a click toggles it; `hover` and `out` are the pointer coming over it and leaving it.
        void Launcher(string arg) {
            ApplicationLauncher launcher = ApplicationLauncher.Instance;
            ApplicationLauncherButton button = launcher == null ? null : launcher.appList.LastOrDefault(b => b != null);
            if (button == null) { output.WriteLine("no launcher button"); return; }
            bool hover = arg.Equals("hover", StringComparison.OrdinalIgnoreCase);
            if (hover || arg.Equals("out", StringComparison.OrdinalIgnoreCase)) {
                button.HostHover(hover);
                host.Frames(Settle);
                output.WriteLine("launcher button " + (hover ? "hovered" : "left"));
                return;
            }
            if (arg.Length > 0) { output.WriteLine("usage: launcher [hover|out]"); return; }
            button.HostClick();
            host.Frames(Settle);
            output.WriteLine("launcher button " + (button.IsOn ? "on" : "off"));
        }

        // The editor's launch button: the flight scene starts with the craft as a vessel.
        void Launch() {
            string craft = Editor().HostLaunch();
            Vessel vessel = craft == null ? null : host.EnterFlight(craft);
            output.WriteLine(vessel != null ? "launched " + Quote(vessel.vesselName) + " (" + vessel.parts.Count + " parts); scene " + HighLogic.LoadedScene : "cannot launch");
        }

        // ---- editor ----

        static EditorLogic Editor() {
            EditorLogic editor = EditorLogic.fetch;
            if (editor == null) throw new InvalidOperationException("no editor");
            return editor;
        }

        // A craft file: a path, else <name>.craft in the save's Ships/VAB and Ships/SPH, then GameData/Ships.
        string FindCraft(string name) {
            if (File.Exists(name)) return Path.GetFullPath(name);
            string file = name.EndsWith(".craft", StringComparison.OrdinalIgnoreCase) ? name : name + ".craft";
            string[] folders = {
                Path.Combine(host.Folder.Save, "Ships", "VAB"), Path.Combine(host.Folder.Save, "Ships", "SPH"), Path.Combine(host.Folder.GameData, "Ships")
            };
            foreach (string folder in folders) {
                if (!Directory.Exists(folder)) continue;
                foreach (string path in Directory.GetFiles(folder, "*.craft"))
                    if (string.Equals(Path.GetFileName(path), file, StringComparison.OrdinalIgnoreCase)) return path;
            }
            return null;
        }

        public void Load(string name) {
            string path = FindCraft(name);
            if (path == null) { output.WriteLine("no craft: " + name); return; }
            bool loaded = Editor().HostLoadCraft(path);
            host.Frames(Settle);
            ShipConstruct ship = Editor().ship;
            output.WriteLine(loaded ? "loaded " + Quote(ship.shipName) + " (" + ship.parts.Count + " parts) from " + path : "cannot load " + path);
        }

        static string PartId(Part part) {
            if (part == null) return "none";
            string name = part.partInfo != null ? part.partInfo.name : part.name;
            return name + "_" + part.craftID.ToString(CultureInfo.InvariantCulture);
        }

        static string Describe(Part part) {
            return part == null ? "none" : PartId(part) + (part.partInfo != null ? " " + Quote(part.partInfo.title) : "");
        }

        // root, held, a craft id, name_id, name#n (n-th of that name), or a part name or title (the first in craft order).
        static Part FindPart(string text) {
            EditorLogic editor = Editor();
            text = text.Trim();
            if (text.Equals("root", StringComparison.OrdinalIgnoreCase)) return EditorLogic.RootPart;
            if (text.Equals("held", StringComparison.OrdinalIgnoreCase) || text.Equals("selected", StringComparison.OrdinalIgnoreCase)) return EditorLogic.SelectedPart;
            var parts = editor.ship.parts.Where(p => p != null).ToList();
            Part held = EditorLogic.SelectedPart;
            if (held != null && !parts.Contains(held)) parts.Add(held);
            uint id;
            if (uint.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out id)) return parts.FirstOrDefault(p => p.craftID == id);
            Part exact = parts.FirstOrDefault(p => string.Equals(PartId(p), text, StringComparison.OrdinalIgnoreCase));
            if (exact != null) return exact;
            int index = 1, hash = text.LastIndexOf('#');
            if (hash > 0 && int.TryParse(text.Substring(hash + 1), out index)) text = text.Substring(0, hash).Trim();
            else index = 1;
            var named = parts.Where(p => Matches(p.partInfo, p.name, text)).ToList();
            return index >= 1 && index <= named.Count ? named[index - 1] : null;
        }

        static bool Matches(AvailablePart info, string name, string text) {
            return info != null && (string.Equals(info.name, text, StringComparison.OrdinalIgnoreCase) || string.Equals(info.title, text, StringComparison.OrdinalIgnoreCase))
                || string.Equals(name, text, StringComparison.OrdinalIgnoreCase);
        }

        Part RequirePart(string text) {
            Part part = FindPart(text);
            if (part == null) output.WriteLine("no part: " + text);
            return part;
        }

        void Pick(string name) {
            AvailablePart info = PartLoader.LoadedPartsList.FirstOrDefault(p => Matches(p, null, name.Trim()));
            if (info == null) { output.WriteLine("no part kind: " + name); return; }
            Part part = Editor().HostSpawnPart(info.name);
            host.Frames(Settle);
            output.WriteLine(part != null ? "holding " + Describe(part) : "cannot pick " + info.name);
        }

        void Drop(string target) {
            Part held = EditorLogic.SelectedPart;
            if (held == null) { output.WriteLine("nothing held"); return; }
            Part onto = null;
            if (target.Length > 0 && (onto = RequirePart(target)) == null) return;
            bool dropped = Editor().HostDropOn(onto);
            host.Frames(Settle);
            output.WriteLine(dropped ? "dropped " + Describe(held) + (onto != null ? " on " + Describe(onto) : " as root") : "cannot drop " + Describe(held));
        }

        // The top bar's Parts and Actions panel buttons.
        void Panel(string arg) {
            if (arg.Equals("parts", StringComparison.OrdinalIgnoreCase)) Editor().SelectPanelParts();
            else if (arg.Equals("actions", StringComparison.OrdinalIgnoreCase)) Editor().SelectPanelActions();
            else { output.WriteLine("usage: panel <parts|actions>"); return; }
            host.Frames(Settle);
            output.WriteLine("screen " + Editor().editorScreen);
        }

        // The Actions screen: the picked controller and what it drives; a part's list of axes and actions; a click on
        // one of them adds it to the controller.
        void Actions(string arg) {
            EditorActionGroups groups = EditorActionGroups.Instance;
            if (groups == null) { output.WriteLine("no action groups"); return; }
            string[] items = arg.Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
            Part part = items.Length > 0 ? RequirePart(items[0]) : null;
            if (items.Length > 0 && part == null) return;
            if (items.Length == 2) {
                object added = groups.HostAdd(part, items[1].Trim());
                host.Frames(Settle);
                output.WriteLine("added " + (added is Expansions.Serenity.ControlledAxis ? "axis " : "action ") + ((Expansions.Serenity.ControlledBase)added).BaseName + " of " + Describe(part));
                return;
            }
            if (part != null) {
                foreach (var item in EditorActionGroups.HostItems(part)) {
                    BaseField field = item.Value as BaseField;
                    BaseAction action = item.Value as BaseAction;
                    output.WriteLine(field != null ? "  axis " + field.name + " " + Quote(field.guiName) : "  action " + action.name + " " + Quote(action.guiName));
                }
                return;
            }
            var controller = groups.HostController;
            output.WriteLine("screen " + Editor().editorScreen + "; controller " + (controller == null ? "none" : Quote(controller.displayName) + " on " + Describe(controller.part)));
            if (controller == null) return;
            foreach (var axis in controller.ControlledAxes) output.WriteLine("  axis " + axis.BaseName + " of " + Describe(axis.Part));
            foreach (var action in controller.ControlledActions) output.WriteLine("  action " + action.BaseName + " of " + Describe(action.Part));
        }

        void Select(string text) {
            Part part = RequirePart(text);
            if (part == null) return;
            PointAt(part);
            bool selected = Editor().HostSelect(part);
            host.Frames(Settle);
            output.WriteLine((selected ? "selected " : "cannot select ") + Describe(part) + "; held " + Describe(EditorLogic.SelectedPart));
        }

        void Delete(string text) {
            Part part = RequirePart(text);
            if (part == null) return;
            string name = Describe(part);
            bool deleted = Editor().HostDelete(part);
            host.Frames(Settle);
            output.WriteLine((deleted ? "deleted " : "cannot delete ") + name + "; " + Editor().ship.parts.Count + " parts");
        }

        // The held gizmo of the selected part (Move or Rotate tool): its handle nearest a world axis dragged to an amount
        // (metres or degrees from where the drag began), with Shift held for the step when asked; it stays held until
        // `gizmo release`.
        void Gizmo(string arg) {
            EditorLogic editor = Editor();
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic;
            var offset = typeof(EditorLogic).GetField("gizmoOffset", flags).GetValue(editor) as EditorGizmos.GizmoOffset;
            var rotate = typeof(EditorLogic).GetField("gizmoRotate", flags).GetValue(editor) as EditorGizmos.GizmoRotate;
            if (offset == null && rotate == null) { output.WriteLine("no gizmo (select a part with the Move or Rotate tool)"); return; }
            string[] items = arg.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (items.Length == 1 && items[0].Equals("release", StringComparison.OrdinalIgnoreCase)) {
                if (offset != null) offset.HostEndDrag(); else rotate.HostEndDrag();
                host.Frames(Settle);
                output.WriteLine("released; " + Describe(EditorLogic.SelectedPart) + " at " + VectorText(EditorLogic.SelectedPart.transform.position));
                return;
            }
            var axes = new Dictionary<string, Vector3> { { "x", Vector3.right }, { "y", Vector3.up }, { "z", Vector3.forward }, { "-x", Vector3.left }, { "-y", Vector3.down }, { "-z", Vector3.back } };
            Vector3 axis;
            float amount;
            if (items.Length < 2 || !axes.TryGetValue(items[0].ToLowerInvariant(), out axis) || !float.TryParse(items[1], NumberStyles.Float, CultureInfo.InvariantCulture, out amount)) {
                output.WriteLine("usage: gizmo <[-]x|y|z> <amount> [shift] | gizmo release");
                return;
            }
            bool shift = items.Length > 2 && items[2].Equals("shift", StringComparison.OrdinalIgnoreCase);
            if (shift) { Host.KeyDown(KeyCode.LeftShift); host.Frames(1); }
            if (offset != null) { offset.HostBeginDrag(axis); host.Frames(1); offset.HostDragTo(amount); }
            else { rotate.HostBeginDrag(axis); host.Frames(1); rotate.HostDragTo(amount); }
            host.Frames(Settle);
            if (shift) { Host.KeyUp(KeyCode.LeftShift); host.Frames(1); }
            Part part = EditorLogic.SelectedPart;
            output.WriteLine((offset != null ? "moving " : "turning ") + Describe(part) + (shift ? " with shift" : "") + ": at " + VectorText(part.transform.position) +
                " up " + VectorText(part.transform.rotation * Vector3.up));
        }

        // The nearest part a ray from the editor camera through a screen point (GUI coordinates) hits, as the game's
        // part picking does; parts without a collider are never hit.
        static Part PartUnder(Camera camera, Vector2 gui) {
            if (camera == null) return null;
            Part best = null;
            float nearest = float.MaxValue;
            foreach (RaycastHit hit in Physics.RaycastAll(camera.ScreenPointToRay(new Vector3(gui.x, UnityEngine.Screen.height - gui.y, 0f)), 100000f)) {
                Part part = hit.collider == null ? null : hit.collider.GetComponentInParent<Part>();
                if (part != null && hit.distance < nearest) { nearest = hit.distance; best = part; }
            }
            return best;
        }

        // Where the player sees a part: the centre of its collider when it has one (a pin's is above its foot), else its origin.
        static Vector3 AimPoint(Part part) {
            Collider c = part.collider;
            if (c == null || !c.enabled || !c.gameObject.activeInHierarchy) return part.transform.position;
            Vector3 center = c is CapsuleCollider capsule ? capsule.center : c is SphereCollider sphere ? sphere.center : c is BoxCollider box ? box.center : Vector3.zero;
            return c.transform.TransformPoint(center);
        }

        // Before a click on a part the pointer is on it (unless another part is hit in front of it), for a frame.
        void PointAt(Part part) {
            Camera camera = Editor().editorCamera != null ? Editor().editorCamera : Camera.main;
            Vector3 screen = camera != null ? camera.WorldToScreenPoint(AimPoint(part)) : Vector3.zero;
            if (screen.z <= 0f) return;
            var at = new Vector2(screen.x, UnityEngine.Screen.height - screen.y);
            Part under = PartUnder(camera, at);
            if (under != null && under != part) return;
            MoveMouse(at);
            host.Frames(1);
        }

        // A left click on a part as the player aims it: the pointer onto a point where the part is seen (its centre first),
        // then the button down in one frame and up in the next.
        void LeftClick(string text) {
            Part part = RequirePart(text);
            if (part == null) return;
            Camera camera = Editor().editorCamera != null ? Editor().editorCamera : Camera.main;
            Vector2 at;
            if (!SeenAt(camera, part, out at)) { output.WriteLine("cannot see " + Describe(part)); return; }
            MoveMouse(at);
            host.Frames(1);
            Host.MouseButton(0, true);
            GUIHost.QueueMouseDown(at, 0);
            host.Frames(1);
            Host.MouseButton(0, false);
            GUIHost.QueueMouseUp(at, 0);
            host.Frames(1 + Settle);
            output.WriteLine("left-clicked " + Describe(part) + " at " + Num(at.x) + "," + Num(at.y) + " over " + Describe(Mouse.HoveredPart));
        }

        // A screen point (GUI coordinates) where a ray from the camera hits the part first: points of its body's box (a
        // sphere's or capsule's: the cube of its diameter about its centre), the centre first.
        static bool SeenAt(Camera camera, Part part, out Vector2 at) {
            at = new Vector2();
            Collider body = part.collider;
            MeshCollider mesh = body as MeshCollider;
            BoxCollider board = body as BoxCollider;
            SphereCollider ball = body as SphereCollider;
            CapsuleCollider pill = body as CapsuleCollider;
            if (camera == null || (mesh == null || mesh.sharedMesh == null) && board == null && ball == null && pill == null) return false;
            Bounds box = board != null ? new Bounds(board.center, board.size) : ball != null ? new Bounds(ball.center, Vector3.one * 2f * ball.radius)
                : pill != null ? new Bounds(pill.center, Vector3.one * 2f * pill.radius) : mesh.sharedMesh.bounds;
            float[] steps = { 0.5f, 0.25f, 0.75f, 0.1f, 0.9f };
            foreach (float y in steps) foreach (float x in steps) foreach (float z in steps) {
                Vector3 local = box.min + Vector3.Scale(box.size, new Vector3(x, y, z));
                Vector3 screen = camera.WorldToScreenPoint(body.transform.TransformPoint(local));
                if (screen.z <= 0f) continue;
                at = new Vector2(screen.x, UnityEngine.Screen.height - screen.y);
                if (PartUnder(camera, at) == part) return true;
            }
            return false;
        }

        // A short right click on a part: the pointer moves onto a point where the part is seen (its aim point first) and the
        // right button goes down and up over two frames; the game opens the window of the part its ray hits there, and a
        // click whose ray misses the part opens nothing.
        void RightClick(string text) {
            Part part = RequirePart(text);
            if (part == null) return;
            UIPartActionController controller = UIPartActionController.Instance;
            if (controller == null) { output.WriteLine("no part action controller"); return; }
            Camera camera = Editor().editorCamera != null ? Editor().editorCamera : Camera.main;
            if (camera != null) {
                Vector3 screen = camera.WorldToScreenPoint(AimPoint(part));
                var at = new Vector2(screen.x, UnityEngine.Screen.height - screen.y);
                Vector2 seen;
                // Another part in front of the aim point: a point of the part's own body that the player sees instead.
                if (PartUnder(camera, at) != part && SeenAt(camera, part, out seen)) at = seen;
                // The pointer comes to rest there before the button goes down, so the camera's right drag does not turn it.
                if (screen.z > 0f) { MoveMouse(at); host.Frames(1); }
            }
            Host.MouseButton(1, true);
            host.Frames(1);
            Host.MouseButton(1, false);
            host.Frames(1 + Settle);
            bool open = controller.windows.Any(w => w != null && w.part == part);
            output.WriteLine("right-clicked " + Describe(part) + " over " + Describe(Mouse.HoveredPart) + "; part window " + (open ? "open" : "closed"));
        }

        // Where a part shows on screen (GUI coordinates): the centre and box of its enabled renderers' world bounds, or
        // its position when none is drawn.
        void Where(string text) {
            Part part = RequirePart(text);
            if (part == null) return;
            Camera camera = Editor().editorCamera != null ? Editor().editorCamera : Camera.main;
            if (camera == null) { output.WriteLine("no camera"); return; }
            Bounds box = new Bounds(part.transform.position, Vector3.zero);
            bool drawn = false;
            foreach (Renderer r in part.GetComponentsInChildren<Renderer>(false)) {
                if (r == null || !r.enabled || r.GetComponentInParent<Part>() != part) continue;
                if (drawn) box.Encapsulate(r.bounds); else box = r.bounds;
                drawn = true;
            }
            float h = UnityEngine.Screen.height;
            Vector3 centre = camera.WorldToScreenPoint(box.center);
            Rect area = Rect.MinMaxRect(float.MaxValue, float.MaxValue, float.MinValue, float.MinValue);
            for (int i = 0; i < 8; i++) {
                Vector3 corner = camera.WorldToScreenPoint(new Vector3((i & 1) == 0 ? box.min.x : box.max.x, (i & 2) == 0 ? box.min.y : box.max.y, (i & 4) == 0 ? box.min.z : box.max.z));
                area = Rect.MinMaxRect(Math.Min(area.xMin, corner.x), Math.Min(area.yMin, h - corner.y), Math.Max(area.xMax, corner.x), Math.Max(area.yMax, h - corner.y));
            }
            output.WriteLine(Describe(part) + (centre.z > 0f ? " at " + Num(centre.x) + "," + Num(h - centre.y) + " box " + RectText(area) : " behind the camera"));
        }

        // ---- part action windows (the game's uGUI, not IMGUI) ----

        static Rect ScreenRect(Component c) {
            RectTransform rt = c == null ? null : c.transform as RectTransform;
            if (rt == null) return new Rect();
            var corners = new Vector3[4];
            rt.GetWorldCorners(corners);
            float h = UnityEngine.Screen.height;
            return Rect.MinMaxRect(corners[0].x, h - corners[1].y, corners[2].x, h - corners[0].y);
        }

        // The open part action windows (of one part when given): sliders and resources as the game shows them.
        void PartWindows(Part only) {
            UIPartActionController controller = UIPartActionController.Instance;
            var windows = controller == null ? new List<UIPartActionWindow>() : controller.windows.Where(w => w != null && (only == null || w.part == only)).ToList();
            if (windows.Count == 0) { output.WriteLine("(no part window)"); return; }
            foreach (UIPartActionWindow w in windows) {
                output.WriteLine("part window " + Describe(w.part) + " " + RectText(ScreenRect(w)));
                foreach (UIPartActionItem item in w.ListItems) {
                    if (item is UIPartActionFloatRange range && range.Field != null) {
                        var ui = range.Field.uiControlEditor as UI_FloatRange;
                        output.WriteLine("  slider " + range.Field.name + " " + Quote(range.Field.guiName) + " = " + Num(range.slider != null ? range.slider.value : 0f)
                            + (ui != null ? " [" + Num(ui.minValue) + ".." + Num(ui.maxValue) + "]" : ""));
                    } else if (item is UIPartActionResourceItem res && res.Resource != null) {
                        PartResource r = res.Resource;
                        output.WriteLine("  resource " + r.resourceName + " = " + r.amount.ToString(CultureInfo.InvariantCulture) + "/" + r.maxAmount.ToString(CultureInfo.InvariantCulture)
                            + (r.flowState ? "" : " flow off"));
                    }
                }
            }
        }

        // The open window's item for a field (name or label) or a resource of the part.
        UIPartActionItem WindowItem(string args, out string rest) {
            rest = null;
            string[] items = args.Split(new[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
            if (items.Length < 3) { output.WriteLine("usage: <part> <field|resource> <value>"); return null; }
            Part part = RequirePart(items[0]);
            if (part == null) return null;
            UIPartActionController controller = UIPartActionController.Instance;
            UIPartActionWindow window = controller == null ? null : controller.windows.FirstOrDefault(w => w != null && w.part == part);
            if (window == null) { output.WriteLine("no part window for " + Describe(part) + " (rclick it first)"); return null; }
            rest = items[2];
            string name = items[1];
            foreach (UIPartActionItem item in window.ListItems) {
                if (item is UIPartActionFloatRange range && range.Field != null &&
                    (string.Equals(range.Field.name, name, StringComparison.OrdinalIgnoreCase) || string.Equals(range.Field.guiName, name, StringComparison.OrdinalIgnoreCase))) return item;
                if (item is UIPartActionResourceItem res && res.Resource != null && string.Equals(res.Resource.resourceName, name, StringComparison.OrdinalIgnoreCase)) return item;
            }
            output.WriteLine("no item " + name + " in the part window of " + Describe(part));
            return null;
        }

        void Slide(string args) {
            string rest;
            UIPartActionItem item = WindowItem(args, out rest);
            if (item == null) return;
            float value;
            if (!float.TryParse(rest, NumberStyles.Float, CultureInfo.InvariantCulture, out value)) { output.WriteLine("not a number: " + rest); return; }
            if (item is UIPartActionFloatRange range) range.HostSetSlider(value);
            else if (item is UIPartActionResourceEditor editor) editor.HostSetSlider(value);
            else { output.WriteLine("not a slider"); return; }
            host.Frames(Settle);
            PartWindows(item.Part);
        }

        void Amount(string args) {
            string rest;
            UIPartActionResourceEditor editor = WindowItem(args, out rest) as UIPartActionResourceEditor;
            if (editor == null) { if (rest != null) output.WriteLine("not a resource"); return; }
            editor.HostType(rest);
            host.Frames(Settle);
            PartWindows(editor.Part);
        }

        // ---- reading ----

        // Window by window, each control of the last frame; textures (pictures, not controls) only with `screen all`.
        void Screen(string arg) {
            bool all = arg.Equals("all", StringComparison.OrdinalIgnoreCase);
            List<GUIWindowRecord> windows = GUIHost.LastFrame;
            if (windows == null || windows.Count == 0) { output.WriteLine("(nothing drawn)"); return; }
            foreach (GUIWindowRecord w in windows.OrderBy(w => w.Order)) {
                output.WriteLine((w.IsScreen ? "screen" : "window " + w.Id + " " + Quote(w.Title)) + " " + RectText(w.Rect));
                foreach (GUIControlRecord c in w.Controls) {
                    if (c.Kind == "Texture" && !all) continue;
                    var line = new StringBuilder("  ").Append(c.Kind);
                    if (c.Text.Length > 0) line.Append(' ').Append(Quote(c.Text));
                    if (c.Tooltip.Length > 0) line.Append(" tip=").Append(Quote(c.Tooltip));
                    line.Append(' ').Append(RectText(c.Rect));
                    if (c.Kind == "Toggle" || c.On) line.Append(c.On ? " on" : " off");
                    if (c.Kind == "Slider" || c.Kind == "Scrollbar") line.Append(" value=").Append(Num(c.Value));
                    if (!c.Enabled) line.Append(" disabled");
                    if (c.Focused) line.Append(" focused");
                    if (!c.Visible) line.Append(" clipped");
                    output.WriteLine(line.ToString());
                }
            }
        }

        // The craft as the game writes the .craft file.
        void Craft() {
            ConfigNode craft = Editor().ship.SaveShip();
            string path = Path.Combine(Path.GetTempPath(), "craft-" + Guid.NewGuid().ToString("N") + ".craft");
            try {
                if (!craft.Save(path)) { output.WriteLine(craft.ToString()); return; }
                output.Write(File.ReadAllText(path));
            } finally {
                if (File.Exists(path)) File.Delete(path);
            }
        }

        // What the player sees of the editor beyond the windows: the tool, the view, the UI, sound and shading.
        void EditorState() {
            EditorLogic editor = Editor();
            output.WriteLine("tool " + (editor.toolsUI != null ? editor.toolsUI.constructionMode.ToString() : "none") + " (" + editor.currentStateName + "); selected " + Describe(EditorLogic.SelectedPart) +
                "; symmetry " + (editor.symmetryMode + 1));
            Camera camera = editor.editorCamera;
            var pointer = new Vector2(Input.mousePosition.x, UnityEngine.Screen.height - Input.mousePosition.y);
            output.WriteLine("pointer @" + Num(pointer.x) + "," + Num(pointer.y) + " over " + Describe(Mouse.HoveredPart));
            if (camera != null) {
                Transform t = camera.transform;
                output.WriteLine("camera " + (camera.orthographic ? "orthographic size " + Num(camera.orthographicSize) : "perspective fov " + Num(camera.fieldOfView)) +
                    " at " + VectorText(t.position) + " looking " + VectorText(t.rotation * Vector3.forward) + " clear " + camera.clearFlags);
            }
            KSP.UI.UIMasterController master = KSP.UI.UIMasterController.Instance;
            output.WriteLine("ui " + (master == null || master.IsUIShowing ? "shown" : "hidden") + "; locks " + (InputLockManager.lockStack.Count == 0 ? "none" : string.Join(", ", InputLockManager.lockStack.Keys)));
            AudioSource[] sources = UnityEngine.Object.FindObjectsOfType<AudioSource>();
            output.WriteLine("sound " + (sources.Length == 0 ? "no sources" : string.Join(", ", sources.Select(a => a.gameObject.name + (a.mute ? " muted" : " on")))));
            Light[] lights = UnityEngine.Object.FindObjectsOfType<Light>();
            output.WriteLine("lights " + (lights.Length == 0 ? "none" : string.Join(", ", lights.Select(l => l.gameObject.name + " shadows " + l.shadows + (l.enabled ? "" : " off")))));
            // The part shaders as the editor camera draws them: read between the cull and the draw of one render.
            var drawn = new SortedSet<string>();
            Camera.CameraCallback look = c => {
                if (c != camera) return;
                foreach (Part part in editor.ship.parts)
                    foreach (Renderer r in part != null ? part.GetComponentsInChildren<Renderer>(false) : new Renderer[0])
                        if (r.enabled) foreach (Material m in r.sharedMaterials) if (m != null && m.shader != null) drawn.Add(m.shader.name);
            };
            Camera.onPreRender += look;
            try { if (camera != null) camera.Render(); } finally { Camera.onPreRender -= look; }
            output.WriteLine("part shaders " + (drawn.Count == 0 ? "none" : string.Join(", ", drawn)));
            output.WriteLine("display " + UnityEngine.Screen.width + "x" + UnityEngine.Screen.height + " " + UnityEngine.Screen.fullScreenMode + " " + UnityEngine.Screen.currentResolution.refreshRate + "Hz");
        }

        // Part by part (the editor craft, in flight the vessels'): its enabled renderers and colliders, and the size of the
        // box its drawn renderers span.
        void Parts() {
            IEnumerable<Part> parts = HighLogic.LoadedSceneIsFlight ? UnityEngine.Object.FindObjectsOfType<Vessel>().SelectMany(v => v.parts) : Editor().ship.parts;
            foreach (Part part in parts.Where(p => p != null)) {
                Renderer[] drawn = part.GetComponentsInChildren<Renderer>(false).Where(r => r.enabled && r.GetComponentInParent<Part>() == part).ToArray();
                Collider[] hit = part.GetComponentsInChildren<Collider>(false).Where(c => c.enabled && c.GetComponentInParent<Part>() == part).ToArray();
                Bounds box = drawn.Length > 0 ? drawn[0].bounds : new Bounds();
                foreach (Renderer r in drawn) box.Encapsulate(r.bounds);
                output.WriteLine(Describe(part) + ": renderers " + Names(drawn) + "; colliders " + Names(hit) + (drawn.Length > 0 ? "; drawn " + VectorText(box.size) : ""));
            }
        }

        static string Names(Component[] items) { return items.Length == 0 ? "none" : string.Join(", ", items.Select(c => c.gameObject.name + " " + c.GetType().Name)); }

        // The crew of the running game as the Astronaut Complex lists them: name, status and type.
        void Roster() {
            KerbalRoster roster = HighLogic.CurrentGame != null ? HighLogic.CurrentGame.CrewRoster : null;
            if (roster == null || roster.Count == 0) { output.WriteLine("(no crew)"); return; }
            for (int i = 0; i < roster.Count; i++) output.WriteLine(roster[i].name + ": " + roster[i].rosterStatus + " (" + roster[i].type + ")");
        }

        static string VectorText(Vector3 v) { return "(" + Num(v.x) + "," + Num(v.y) + "," + Num(v.z) + ")"; }

        // Debug lines logged since the last `log` (the last n when given).
        void PrintLog(string arg) {
            int n;
            bool last = int.TryParse(arg, NumberStyles.Integer, CultureInfo.InvariantCulture, out n) && n > 0;
            List<GameHost.LogLine> lines = (last ? host.LogFrom(0).Reverse().Take(n).Reverse() : host.LogFrom(logMark)).ToList();
            logMark = host.LogTotal;
            if (lines.Count == 0) output.WriteLine("(no new log lines)");
            foreach (GameHost.LogLine l in lines) {
                string[] text = l.Text.Replace("\r", "").Split('\n');
                output.WriteLine("[" + l.Kind + "] " + string.Join("\n    ", text.Take(l.Kind == "Exception" ? 12 : 4)));
            }
        }

        // ---- text ----

        static string Num(float v) { return Math.Round(v, 1).ToString(CultureInfo.InvariantCulture); }

        static string RectText(Rect r) { return "[" + Num(r.x) + "," + Num(r.y) + " " + Num(r.width) + "x" + Num(r.height) + "]"; }

        static string Quote(string s) {
            return "\"" + (s ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n").Replace("\r", "").Replace("\t", "\\t") + "\"";
        }
    }
}
