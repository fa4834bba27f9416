// Stand-in for the game's Breaking Ground robotics (Expansions.Serenity): the KAL-1000 controller, its sequence and curves, and the servos.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Expansions.Serenity
{
    public class ModuleRoboticController : PartModule
    {
        public enum SequenceLoopOptions { None, Restart, PingPong, Rewind }
        public enum SequenceDirectionOptions { Forward, Reverse }

        [KSPField(isPersistant = true, guiActive = true, guiActiveEditor = true, guiName = "Controller Enabled")]
        public bool controllerEnabled = true;
        [KSPField(isPersistant = true, guiActiveEditor = false)]
        public string displayName = "";

        protected float priorityField = 1f;
        protected int priority = 1;
        protected Component window;
        protected Vector2 windowSize = new Vector2(850f, 680f);

        readonly List<ControlledAxis> axes = new List<ControlledAxis>();
        readonly List<ControlledAction> actions = new List<ControlledAction>();

        public float SequenceLength { get; private set; } = 5f;
        public float SequencePosition { get; private set; }
        public bool SequenceIsPlaying { get; private set; }
        public float SequencePlaySpeed { get; private set; } = 100f;
        public SequenceLoopOptions SequenceLoop { get; private set; }
        public SequenceDirectionOptions SequenceDirection { get; private set; }
        public int Priority { get { return priority; } }
        public Vector2 WindowSize { get { return windowSize; } }
        public bool HasWindowDimensions { get; set; }
        public List<ControlledAxis> ControlledAxes { get { ResolveTargets(); return axes; } }
        public List<ControlledAction> ControlledActions { get { ResolveTargets(); return actions; } }

        public void ToggleControllerEnabled(bool enabled) { controllerEnabled = enabled; }
        public void SetDisplayName(string name) { displayName = name ?? ""; }
        public void SetPlaySpeed(float speed) { SequencePlaySpeed = speed; }
        public void SetLoopMode(SequenceLoopOptions loop) { SequenceLoop = loop; }
        public void SetDirection(SequenceDirectionOptions direction) { SequenceDirection = direction; }
        public void SetLength(float length, bool updateKeys) {
            SequenceLength = length;
            SequencePosition = Mathf.Clamp(SequencePosition, 0f, Mathf.Max(0f, length));
        }
        public void SetSequencePosition(float position) {
            SequencePosition = Mathf.Clamp(position, 0f, Mathf.Max(0f, SequenceLength));
            ApplyAxes();
        }
        public void SequencePlay() {
            bool forward = SequenceDirection == SequenceDirectionOptions.Forward;
            // A sequence that ends at its last key starts over when played again.
            if (SequenceLoop != SequenceLoopOptions.PingPong) {
                if (forward && SequencePosition >= SequenceLength) SequencePosition = 0f;
                else if (!forward && SequencePosition <= 0f) SequencePosition = SequenceLength;
            }
            SequenceIsPlaying = true;
        }
        public void SequenceStop() { SequenceIsPlaying = false; }

        void Update() {
            if (!SequenceIsPlaying || !controllerEnabled) return;
            float length = Mathf.Max(0f, SequenceLength);
            float step = Time.deltaTime * SequencePlaySpeed / 100f;
            bool forward = SequenceDirection == SequenceDirectionOptions.Forward;
            float position = SequencePosition + (forward ? step : -step);
            if (length <= 0f) position = 0f;
            else if (position > length || position < 0f || (forward ? position == length : position == 0f)) {
                float over = forward ? position - length : -position;
                switch (SequenceLoop) {
                case SequenceLoopOptions.Restart:
                    position = forward ? Mathf.Repeat(over, length) : length - Mathf.Repeat(over, length);
                    break;
                case SequenceLoopOptions.PingPong:
                    over = Mathf.Min(Mathf.Max(over, 0f), length);
                    position = forward ? length - over : over;
                    SequenceDirection = forward ? SequenceDirectionOptions.Reverse : SequenceDirectionOptions.Forward;
                    break;
                case SequenceLoopOptions.Rewind:
                    position = forward ? 0f : length;
                    SequenceIsPlaying = false;
                    break;
                default:
                    position = forward ? length : 0f;
                    SequenceIsPlaying = false;
                    break;
                }
            }
            SequencePosition = position;
            ApplyAxes();
        }

        /// <summary>
        /// Only axes are driven here. The game's controller also fires each controlled action as
        /// playback passes that action's times. This stub never does, so ControlledAction.times is
        /// only saved and loaded.
        /// </summary>
        void ApplyAxes() {
            if (!controllerEnabled) return;
            float unit = SequenceLength > 0f ? SequencePosition / SequenceLength : 0f;
            foreach (ControlledAxis axis in ControlledAxes)
                if (axis != null) axis.Apply(unit);
        }

        public override void OnStart(StartState state) {
            base.OnStart(state);
            if (string.IsNullOrEmpty(displayName) && part != null && part.partInfo != null) displayName = part.partInfo.title;
            ResolveTargets();
        }

        // Axes and actions name their part by persistentId; the part is looked up in the
        // controller's own vessel tree once it is linked.
        void ResolveTargets() {
            if (part == null) return;
            bool pending = false;
            foreach (ControlledAxis axis in axes) pending |= axis != null && axis.Part == null;
            foreach (ControlledAction action in actions) pending |= action != null && action.Part == null;
            if (!pending) return;
            Part top = part;
            var path = new HashSet<Part>();
            while (top.parent != null && path.Add(top)) top = top.parent;
            var found = new Dictionary<uint, Part>();
            var stack = new Stack<Part>();
            var seen = new HashSet<Part>();
            stack.Push(top);
            while (stack.Count > 0) {
                Part next = stack.Pop();
                if (next == null || !seen.Add(next)) continue;
                if (!found.ContainsKey(next.persistentId)) found[next.persistentId] = next;
                if (next.children != null) foreach (Part child in next.children) stack.Push(child);
            }
            foreach (ControlledAxis axis in axes) if (axis != null && axis.Part == null) axis.Resolve(found);
            foreach (ControlledAction action in actions) if (action != null && action.Part == null) action.Resolve(found);
        }

        // The action group editor's add: a part's axis field or action joins the sequence, once.
        internal ControlledAxis AddAxis(Part target, PartModule module, BaseField field) {
            foreach (ControlledAxis axis in ControlledAxes)
                if (axis != null && axis.Module == module && axis.BaseName == field.name) throw new InvalidOperationException(field.guiName + " is already controlled");
            var added = new ControlledAxis();
            added.Control(target, module, field);
            axes.Add(added);
            return added;
        }
        internal ControlledAction AddAction(Part target, PartModule module, BaseAction action) {
            foreach (ControlledAction item in ControlledActions)
                if (item != null && item.Module == module && item.BaseName == action.name) throw new InvalidOperationException(action.guiName + " is already controlled");
            var added = new ControlledAction();
            added.Control(target, module, action);
            actions.Add(added);
            return added;
        }

        public override void OnSave(ConfigNode node) {
            base.OnSave(node);
            node.AddValue("priority", priority.ToString(CultureInfo.InvariantCulture));
            node.AddValue("sequenceLength", ControlledBase.Format(SequenceLength));
            node.AddValue("sequencePosition", ControlledBase.Format(SequencePosition));
            node.AddValue("sequencePlaySpeed", ControlledBase.Format(SequencePlaySpeed));
            node.AddValue("sequenceLoop", SequenceLoop.ToString());
            node.AddValue("sequenceDirection", SequenceDirection.ToString());
            node.AddValue("windowSize", ControlledBase.Format(windowSize.x) + "," + ControlledBase.Format(windowSize.y));
            node.AddValue("hasWindowDimensions", HasWindowDimensions.ToString());
            ConfigNode axesNode = node.AddNode("CONTROLLEDAXES");
            foreach (ControlledAxis axis in axes) if (axis != null) axis.OnSave(axesNode.AddNode("AXIS"));
            ConfigNode actionsNode = node.AddNode("CONTROLLEDACTIONS");
            foreach (ControlledAction action in actions) if (action != null) action.OnSave(actionsNode.AddNode("ACTION"));
        }

        public override void OnLoad(ConfigNode node) {
            base.OnLoad(node);
            int number;
            if (int.TryParse(node.GetValue("priority"), NumberStyles.Integer, CultureInfo.InvariantCulture, out number)) { priority = number; priorityField = number; }
            float value;
            if (ControlledBase.TryParse(node.GetValue("sequenceLength"), out value)) SequenceLength = value;
            if (ControlledBase.TryParse(node.GetValue("sequencePosition"), out value)) SequencePosition = value;
            if (ControlledBase.TryParse(node.GetValue("sequencePlaySpeed"), out value)) SequencePlaySpeed = value;
            string text = node.GetValue("sequenceLoop");
            if (text != null) { try { SequenceLoop = (SequenceLoopOptions)Enum.Parse(typeof(SequenceLoopOptions), text); } catch (ArgumentException) { } }
            text = node.GetValue("sequenceDirection");
            if (text != null) { try { SequenceDirection = (SequenceDirectionOptions)Enum.Parse(typeof(SequenceDirectionOptions), text); } catch (ArgumentException) { } }
            text = node.GetValue("windowSize");
            if (text != null) {
                string[] parts = text.Split(',');
                float x, y;
                if (parts.Length == 2 && ControlledBase.TryParse(parts[0], out x) && ControlledBase.TryParse(parts[1], out y)) windowSize = new Vector2(x, y);
            }
            bool flag;
            if (bool.TryParse(node.GetValue("hasWindowDimensions"), out flag)) HasWindowDimensions = flag;
            axes.Clear();
            actions.Clear();
            ConfigNode axesNode = node.GetNode("CONTROLLEDAXES");
            if (axesNode != null) {
                foreach (ConfigNode child in axesNode.GetNodes("AXIS")) { var axis = new ControlledAxis(); axis.OnLoad(child); axes.Add(axis); }
            }
            ConfigNode actionsNode = node.GetNode("CONTROLLEDACTIONS");
            if (actionsNode != null) {
                foreach (ConfigNode child in actionsNode.GetNodes("ACTION")) { var action = new ControlledAction(); action.OnLoad(child); actions.Add(action); }
            }
        }
    }

    public abstract class ControlledBase
    {
        public Part Part { get; protected set; }
        public PartModule Module { get; protected set; }
        protected uint persistentId;
        protected string moduleName = "";
        protected int moduleIndex;
        public abstract string BaseName { get; }

        protected void SaveTarget(ConfigNode node) {
            if (Part != null) persistentId = Part.persistentId;
            if (Module != null) { moduleName = Module.moduleName; moduleIndex = Ordinal(Part, Module); }
            node.AddValue("persistentId", persistentId.ToString(CultureInfo.InvariantCulture));
            node.AddValue("moduleName", moduleName);
            node.AddValue("moduleIndex", moduleIndex.ToString(CultureInfo.InvariantCulture));
        }
        protected void LoadTarget(ConfigNode node) {
            Part = null; Module = null;
            uint.TryParse(node.GetValue("persistentId"), NumberStyles.Integer, CultureInfo.InvariantCulture, out persistentId);
            moduleName = node.GetValue("moduleName") ?? "";
            int.TryParse(node.GetValue("moduleIndex"), NumberStyles.Integer, CultureInfo.InvariantCulture, out moduleIndex);
        }
        internal void Resolve(Dictionary<uint, Part> parts) {
            Part found;
            if (!parts.TryGetValue(persistentId, out found)) return;
            int index = 0;
            foreach (PartModule module in found.Modules) {
                if (module == null || module.moduleName != moduleName) continue;
                if (index++ != moduleIndex) continue;
                if (Bind(module)) { Part = found; Module = module; }
                return;
            }
        }
        protected abstract bool Bind(PartModule module);
        protected void Target(Part part, PartModule module) { Part = part; Module = module; }

        static int Ordinal(Part part, PartModule target) {
            if (part == null) return 0;
            int index = 0;
            foreach (PartModule module in part.Modules) {
                if (ReferenceEquals(module, target)) return index;
                if (module != null && module.moduleName == target.moduleName) index++;
            }
            return 0;
        }
        // "R" text that does not parse back to the same bits falls back to nine digits, which
        // always does.
        internal static string Format(float value) {
            string text = value.ToString("R", CultureInfo.InvariantCulture);
            float back;
            if (float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out back) && BitConverter.ToInt32(BitConverter.GetBytes(back), 0) == BitConverter.ToInt32(BitConverter.GetBytes(value), 0)) return text;
            return value.ToString("G9", CultureInfo.InvariantCulture);
        }
        internal static bool TryParse(string text, out float value) {
            return float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }
    }

    public class ControlledAxis : ControlledBase
    {
        public FloatCurve timeValue = new FloatCurve();
        public float axisMin;
        public float axisMax = 1f;
        public BaseField AxisField { get; private set; }
        string fieldName = "";

        public override string BaseName { get { return AxisField != null ? AxisField.name : fieldName; } }

        // A new axis holds the field's current value over the whole sequence, within the field's slider range.
        internal void Control(Part part, PartModule module, BaseField field) {
            Target(part, module);
            AxisField = field;
            fieldName = field.name;
            var range = field.uiControlEditor as UI_FloatRange;
            if (range != null) { axisMin = range.minValue; axisMax = range.maxValue; }
            float value = Convert.ToSingle(field.GetValue(module), CultureInfo.InvariantCulture);
            timeValue = new FloatCurve();
            timeValue.Curve.keys = new[] { new Keyframe(0f, value, 0f, 0f), new Keyframe(1f, value, 0f, 0f) };
        }

        protected override bool Bind(PartModule module) {
            BaseField field = module.Fields[fieldName];
            if (field == null) return false;
            AxisField = field;
            return true;
        }
        internal void Apply(float unit) {
            if (AxisField == null || Module == null || timeValue == null) return;
            float value = timeValue.Curve.Evaluate(Mathf.Clamp01(unit));
            if (axisMin < axisMax) value = Mathf.Clamp(value, axisMin, axisMax);
            AxisField.SetValue(value, Module);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnSave(ConfigNode node) {
            SaveTarget(node);
            node.AddValue("fieldName", BaseName);
            node.AddValue("axisMin", Format(axisMin));
            node.AddValue("axisMax", Format(axisMax));
            ConfigNode curve = node.AddNode("CURVE");
            Keyframe plain = new Keyframe(0f, 0f, 0f, 0f);
            if (timeValue != null)
                foreach (Keyframe key in timeValue.Curve.keys) {
                    string text = Format(key.time) + " " + Format(key.value) + " " + Format(key.inTangent) + " " + Format(key.outTangent);
                    if (key.weightedMode != WeightedMode.None || key.inWeight != plain.inWeight || key.outWeight != plain.outWeight)
                        text += " " + Format(key.inWeight) + " " + Format(key.outWeight) + " " + ((int)key.weightedMode).ToString(CultureInfo.InvariantCulture);
                    curve.AddValue("key", text);
                }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnLoad(ConfigNode node) {
            LoadTarget(node);
            AxisField = null;
            fieldName = node.GetValue("fieldName") ?? "";
            float value;
            if (TryParse(node.GetValue("axisMin"), out value)) axisMin = value;
            if (TryParse(node.GetValue("axisMax"), out value)) axisMax = value;
            var keys = new List<Keyframe>();
            ConfigNode curve = node.GetNode("CURVE");
            if (curve != null)
                foreach (string line in curve.GetValues("key")) {
                    string[] items = line.Split(new[] { ' ', '\t', ',' }, StringSplitOptions.RemoveEmptyEntries);
                    var numbers = new float[Math.Min(items.Length, 6)];
                    bool valid = items.Length >= 2;
                    for (int i = 0; valid && i < numbers.Length; i++) valid = TryParse(items[i], out numbers[i]);
                    if (!valid) continue;
                    Keyframe key = items.Length >= 4 ? new Keyframe(numbers[0], numbers[1], numbers[2], numbers[3]) : new Keyframe(numbers[0], numbers[1]);
                    int mode;
                    if (items.Length >= 7 && int.TryParse(items[6], NumberStyles.Integer, CultureInfo.InvariantCulture, out mode)) {
                        key.inWeight = numbers[4]; key.outWeight = numbers[5]; key.weightedMode = (WeightedMode)mode;
                    }
                    keys.Add(key);
                }
            timeValue = new FloatCurve();
            timeValue.Curve.keys = keys.ToArray();
        }
    }

    public class ControlledAction : ControlledBase
    {
        public List<float> times = new List<float>();
        public BaseAction Action { get; private set; }
        string actionName = "";

        public override string BaseName { get { return Action != null ? Action.name : actionName; } }

        internal void Control(Part part, PartModule module, BaseAction action) {
            Target(part, module);
            Action = action;
            actionName = action.name;
        }

        protected override bool Bind(PartModule module) {
            foreach (BaseAction action in module.Actions)
                if (action != null && action.name == actionName) { Action = action; return true; }
            return false;
        }

        public void OnSave(ConfigNode node) {
            SaveTarget(node);
            node.AddValue("actionName", BaseName);
            ConfigNode list = node.AddNode("TIMES");
            foreach (float time in times) list.AddValue("time", Format(time));
        }

        public void OnLoad(ConfigNode node) {
            LoadTarget(node);
            Action = null;
            actionName = node.GetValue("actionName") ?? "";
            times = new List<float>();
            ConfigNode list = node.GetNode("TIMES");
            if (list != null)
                foreach (string text in list.GetValues("time")) { float time; if (TryParse(text, out time)) times.Add(time); }
        }
    }

    // Servos: the plug-in knows them by type name; their targets are what a KAL axis drives.
    public abstract class BaseServo : PartModule
    {
        [KSPField(isPersistant = true, guiActiveEditor = true, guiName = "Locked")]
        public bool servoIsLocked;
        [KSPField(isPersistant = true, guiActiveEditor = true, guiName = "Motor")]
        public bool servoIsMotorized = true;
        [KSPField(isPersistant = true, guiActiveEditor = true, guiName = "Motor Engaged")]
        public bool servoMotorIsEngaged = true;
        [KSPField(isPersistant = true, guiActiveEditor = true, guiName = "Torque Limit(%)")]
        [UI_FloatRange(minValue = 0f, maxValue = 100f, stepIncrement = 1f)]
        public float servoMotorLimit = 100f;
        [KSPField(guiActiveEditor = false)]
        public float servoMotorSize = 100f;
        [KSPField(isPersistant = true, guiActiveEditor = true, guiName = "Lock on power loss")]
        public bool lockPartOnPowerLoss = true;

        [KSPEvent(guiActive = true, guiActiveEditor = true, guiName = "Toggle Lock")]
        public void ToggleLock() { servoIsLocked = !servoIsLocked; }
        [KSPAction("Toggle Lock")]
        public void ToggleLockAction(KSPActionParam param) { ToggleLock(); }
        [KSPAction("Toggle Motor")]
        public void ToggleMotorAction(KSPActionParam param) { servoMotorIsEngaged = !servoMotorIsEngaged; }

        // The target is held inside the soft limits, and the soft limits inside the hard ones,
        // as the part action sliders do in the game.
        protected static Vector2 Limit(Vector2 soft, Vector2 hard) {
            float low = Mathf.Clamp(Mathf.Min(soft.x, soft.y), hard.x, hard.y);
            float high = Mathf.Clamp(Mathf.Max(soft.x, soft.y), hard.x, hard.y);
            return new Vector2(low, high);
        }
        protected void SetRange(string fieldName, Vector2 range) {
            BaseField field = Fields[fieldName];
            var slider = field == null ? null : field.uiControlEditor as UI_FloatRange;
            if (slider != null) { slider.minValue = range.x; slider.maxValue = range.y; }
        }
        public override void OnStart(StartState state) { base.OnStart(state); ApplyLimits(); }
        /// <summary>
        /// Each frame here only re-applies the limits. The game's servos also drive their joint
        /// toward the target at the traverse rate, under motor torque and lock state, and this stub
        /// models none of that.
        /// </summary>
        void Update() { ApplyLimits(); }
        protected abstract void ApplyLimits();
    }

    public class ModuleRoboticServoHinge : BaseServo
    {
        [KSPField(isPersistant = true, guiActive = true, guiActiveEditor = true, guiName = "Target Angle")]
        [UI_FloatRange(minValue = -90f, maxValue = 90f, stepIncrement = 1f)]
        public float targetAngle;
        [KSPField(isPersistant = true, guiActiveEditor = true, guiName = "Angle Limits")]
        public Vector2 softMinMaxAngles = new Vector2(-90f, 90f);
        [KSPField(guiActiveEditor = false)]
        public Vector2 hardMinMaxLimits = new Vector2(-90f, 90f);
        [KSPField(isPersistant = true, guiActiveEditor = true, guiName = "Traverse Rate")]
        [UI_FloatRange(minValue = 0.1f, maxValue = 180f, stepIncrement = 0.1f)]
        public float traverseVelocity = 90f;
        [KSPField(isPersistant = true, guiActiveEditor = true, guiName = "Invert Direction")]
        public bool inverted;

        protected override void ApplyLimits() {
            softMinMaxAngles = Limit(softMinMaxAngles, hardMinMaxLimits);
            targetAngle = Mathf.Clamp(targetAngle, softMinMaxAngles.x, softMinMaxAngles.y);
            SetRange("targetAngle", softMinMaxAngles);
        }
    }

    public class ModuleRoboticRotationServo : BaseServo
    {
        [KSPField(isPersistant = true, guiActive = true, guiActiveEditor = true, guiName = "Target Angle")]
        [UI_FloatRange(minValue = -180f, maxValue = 180f, stepIncrement = 1f)]
        public float targetAngle;
        [KSPField(isPersistant = true, guiActiveEditor = true, guiName = "Angle Limits")]
        public Vector2 softMinMaxAngles = new Vector2(-180f, 180f);
        [KSPField(guiActiveEditor = false)]
        public Vector2 hardMinMaxLimits = new Vector2(-180f, 180f);
        [KSPField(isPersistant = true, guiActiveEditor = true, guiName = "Allow Full Rotation")]
        public bool allowFullRotation = true;
        [KSPField(isPersistant = true, guiActiveEditor = true, guiName = "Traverse Rate")]
        [UI_FloatRange(minValue = 0.1f, maxValue = 180f, stepIncrement = 0.1f)]
        public float traverseVelocity = 90f;
        [KSPField(isPersistant = true, guiActiveEditor = true, guiName = "Invert Direction")]
        public bool inverted;

        protected override void ApplyLimits() {
            if (allowFullRotation) { SetRange("targetAngle", hardMinMaxLimits); return; }
            softMinMaxAngles = Limit(softMinMaxAngles, hardMinMaxLimits);
            targetAngle = Mathf.Clamp(targetAngle, softMinMaxAngles.x, softMinMaxAngles.y);
            SetRange("targetAngle", softMinMaxAngles);
        }
    }

    public class ModuleRoboticServoPiston : BaseServo
    {
        [KSPField(isPersistant = true, guiActive = true, guiActiveEditor = true, guiName = "Target Extension")]
        [UI_FloatRange(minValue = 0f, maxValue = 1.6f, stepIncrement = 0.01f)]
        public float targetExtension;
        [KSPField(isPersistant = true, guiActiveEditor = true, guiName = "Extension Limits")]
        public Vector2 softMinMaxExtension = new Vector2(0f, 1.6f);
        [KSPField(guiActiveEditor = false)]
        public Vector2 hardMinMaxLimits = new Vector2(0f, 1.6f);
        [KSPField(isPersistant = true, guiActiveEditor = true, guiName = "Traverse Rate")]
        [UI_FloatRange(minValue = 0.01f, maxValue = 1f, stepIncrement = 0.01f)]
        public float traverseVelocity = 0.5f;

        protected override void ApplyLimits() {
            softMinMaxExtension = Limit(softMinMaxExtension, hardMinMaxLimits);
            targetExtension = Mathf.Clamp(targetExtension, softMinMaxExtension.x, softMinMaxExtension.y);
            SetRange("targetExtension", softMinMaxExtension);
        }
    }

    public class ModuleRoboticServoRotor : BaseServo
    {
        [KSPField(isPersistant = true, guiActive = true, guiActiveEditor = true, guiName = "RPM Limit")]
        [UI_FloatRange(minValue = 0f, maxValue = 460f, stepIncrement = 1f)]
        public float rpmLimit = 460f;
        [KSPField(guiActiveEditor = false)]
        public float maxRPM = 460f;
        [KSPField(isPersistant = true, guiActiveEditor = true, guiName = "Rotation Direction")]
        public bool rotateCounterClockwise;
        [KSPField(isPersistant = true, guiActiveEditor = true, guiName = "Brake")]
        [UI_FloatRange(minValue = 0f, maxValue = 200f, stepIncrement = 1f)]
        public float brakePercentage = 100f;

        protected override void ApplyLimits() {
            rpmLimit = Mathf.Clamp(rpmLimit, 0f, maxRPM);
            SetRange("rpmLimit", new Vector2(0f, maxRPM));
        }
    }

    public static class SerenityUtils
    {
        // The expansion's own textures are not shipped with the stand-in.
        public static Texture2D SerenityTexture(string name) { return null; }
    }
}

namespace Expansions.Serenity.DeployableRamps.Runtime.Ramps
{
    // The plug-in imports this namespace but uses none of its types; this keeps the namespace present.
    internal static class NamespaceAnchor { }
}
