// Stand-in for the game's assembly (Assembly-CSharp): the game's UI the plug-in meets (app launcher, craft browser, UI master, crew dialog, part action windows).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

namespace KSP.UI.Screens {
    public class ApplicationLauncher : MonoBehaviour {
        [Flags]
        public enum AppScenes {
            NEVER = 0,
            SPACECENTER = 1,
            FLIGHT = 2,
            MAPVIEW = 4,
            VAB = 8,
            SPH = 16,
            TRACKSTATION = 32,
            MAINMENU = 64,
            ALWAYS = SPACECENTER | FLIGHT | MAPVIEW | VAB | SPH | TRACKSTATION
        }

        public static ApplicationLauncher Instance { get; private set; }
        public static bool Ready { get; private set; }

        // The mod buttons in the order they were added.
        public readonly List<ApplicationLauncherButton> appList = new List<ApplicationLauncherButton>();

        private void Awake() {
            Instance = this;
            GameEvents.onGameSceneLoadRequested.Add(SceneLeaving);
        }

        private void Start() { SceneReady(); }

        private void SceneLeaving(GameScenes scene) { Ready = false; }

        private void OnDestroy() {
            GameEvents.onGameSceneLoadRequested.Remove(SceneLeaving);
            if (Instance != this) return;
            Instance = null;
            Ready = false;
        }

        // The launcher is laid out for the scene: it turns ready and says so to the onGUIApplicationLauncherReady listeners.
        internal void SceneReady() {
            Ready = true;
            GameEvents.onGUIApplicationLauncherReady.Fire();
        }

        public ApplicationLauncherButton AddModApplication(Callback onTrue, Callback onFalse, Callback onHover, Callback onHoverOut,
            Callback onEnable, Callback onDisable, AppScenes visibleInScenes, Texture texture) {
            ApplicationLauncherButton button = new GameObject("AppButton").AddComponent<ApplicationLauncherButton>();
            button.transform.SetParent(transform, false);
            button.Setup(onTrue, onFalse, onHover, onHoverOut, onEnable, onDisable, visibleInScenes, texture);
            appList.Add(button);
            if (onEnable != null) onEnable();
            return button;
        }

        public void RemoveModApplication(ApplicationLauncherButton button) {
            if (button == null || !appList.Remove(button)) return;
            button.Disable();
            Destroy(button.gameObject);
        }
    }

    public class ApplicationLauncherButton : MonoBehaviour {
        private Callback onTrue, onFalse, onHover, onHoverOut, onEnable, onDisable;

        public ApplicationLauncher.AppScenes VisibleInScenes { get; private set; }
        // True while the button is toggled on.
        public bool IsOn { get; private set; }

        internal void Setup(Callback onTrue, Callback onFalse, Callback onHover, Callback onHoverOut, Callback onEnable, Callback onDisable,
            ApplicationLauncher.AppScenes visibleInScenes, Texture texture) {
            this.onTrue = onTrue; this.onFalse = onFalse; this.onHover = onHover; this.onHoverOut = onHoverOut;
            this.onEnable = onEnable; this.onDisable = onDisable;
            // The texture argument is dropped and VisibleInScenes is only stored, so in this stub
            // the button has no icon and is never hidden outside its scenes. In KSP the launcher
            // draws the texture as the button's icon and shows a mod button only in the scenes it
            // was given.
            VisibleInScenes = visibleInScenes;
        }

        internal void Disable() { if (onDisable != null) onDisable(); }

        public void SetTrue(bool makeCall = true) {
            IsOn = true;
            if (makeCall && onTrue != null) onTrue();
        }

        public void SetFalse(bool makeCall = true) {
            IsOn = false;
            if (makeCall && onFalse != null) onFalse();
        }

        // Host hooks: a click toggles the button (onTrue, then onFalse on the next click); hovering calls onHover/onHoverOut.
        public void HostClick() {
            if (IsOn) SetFalse(true);
            else SetTrue(true);
        }

        public void HostHover(bool over) {
            Callback call = over ? onHover : onHoverOut;
            if (call != null) call();
        }
    }

    public class CraftBrowserDialog : MonoBehaviour {
        public enum LoadType {
            Normal = 0,
            Merge = 1
        }
    }
}

namespace KSP.UI {
    public class UIMasterController : MonoBehaviour {
        public static UIMasterController Instance { get; private set; }
        public bool IsUIShowing { get; private set; } = true;

        private void Awake() {
            Instance = this;
            GameEvents.onHideUI.Add(OnHideUI);
            GameEvents.onShowUI.Add(OnShowUI);
        }

        private void OnDestroy() {
            GameEvents.onHideUI.Remove(OnHideUI);
            GameEvents.onShowUI.Remove(OnShowUI);
            if (Instance == this) Instance = null;
        }

        private void OnHideUI() { IsUIShowing = false; }
        private void OnShowUI() { IsUIShowing = true; }
    }

    public class CrewAssignmentDialog : MonoBehaviour {
        public static CrewAssignmentDialog Instance { get; private set; }
        private VesselCrewManifest manifest;

        private void Awake() { Instance = this; }
        private void OnDestroy() { if (Instance == this) Instance = null; }

        // Shows the crew lists for a manifest; the lists are not drawn, the dialog holds the manifest it shows.
        public void RefreshCrewLists(VesselCrewManifest crewManifest, bool setAsDefault, bool updateUI, Func<PartCrewManifest, bool> filter) {
            manifest = crewManifest;
        }
    }
}

// Opens and closes the part action windows: a right click (mouse up) on the hovered part toggles the part's window.
public class UIPartActionController : MonoBehaviour {
    public static UIPartActionController Instance { get; private set; }
    public List<UIPartActionWindow> windows = new List<UIPartActionWindow>();

    private void Awake() { Instance = this; }
    private void OnDestroy() { if (Instance == this) Instance = null; }

    private void Update() {
        windows.RemoveAll(w => w == null);
        if (HighLogic.LoadedSceneIsEditor && Input.GetMouseButtonUp(1)) TrySelect();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void TrySelect() {
        Part part = Mouse.HoveredPart;
        if (part != null) HandleMouseClick(part);
    }

    // Toggles the part's window: closes an open one, else opens one at the pointer.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void HandleMouseClick(Part part) {
        UIPartActionWindow open = windows.Find(w => w != null && w.part == part);
        if (open != null) { open.Close(); return; }
        GameObject holder = new GameObject("UIPartActionWindow");
        holder.AddComponent<RectTransform>().SetParent(transform, false);
        UIPartActionWindow window = holder.AddComponent<UIPartActionWindow>();
        window.Setup(part, UIPartActionWindow.DisplayType.Selected, HighLogic.LoadedSceneIsEditor ? UI_Scene.Editor : UI_Scene.Flight);
        windows.Add(window);
    }
}

// A part's action window: one slider item a float-range field the editor shows and one editor item a resource.
public class UIPartActionWindow : MonoBehaviour {
    public enum DisplayType {
        Selected = 0,
        ResourceOnly = 1
    }

    public Part part;
    public bool displayDirty;
    private UI_Scene scene;
    public readonly List<UIPartActionItem> ListItems = new List<UIPartActionItem>();
    private RectTransform windowTransform;

    public DisplayType Display { get; private set; }
    public bool isValid { get { return part != null && part.gameObject.activeInHierarchy; } }

    public void Setup(Part part, DisplayType type, UI_Scene scene) {
        this.part = part;
        this.scene = scene;
        Display = type;
        windowTransform = GetComponent<RectTransform>();
        if (part != null) part.PartActionWindow = this;
        Build();
    }

    private void Update() {
        if (!isValid) { Close(); return; }
        if (displayDirty) { displayDirty = false; Build(); return; }
        foreach (UIPartActionItem item in ListItems.ToArray()) if (item != null) item.UpdateItem();
    }

    public void Close() {
        if (part != null && part.PartActionWindow == this) part.PartActionWindow = null;
        if (UIPartActionController.Instance != null) UIPartActionController.Instance.windows.Remove(this);
        Destroy(gameObject);
    }

    public void RemoveResourceControlEditor(PartResource resource) {
        for (int i = ListItems.Count - 1; i >= 0; i--) {
            UIPartActionResourceItem item = ListItems[i] as UIPartActionResourceItem;
            if (item == null || item.Resource != resource) continue;
            ListItems.RemoveAt(i);
            Destroy(item.gameObject);
        }
        Layout();
    }

    private void Build() {
        foreach (UIPartActionItem item in ListItems) if (item != null) Destroy(item.gameObject);
        ListItems.Clear();
        if (part == null) return;
        if (Display != DisplayType.ResourceOnly) {
            foreach (PartModule module in part.Modules) {
                if (module == null || !module.isEnabled) continue;
                foreach (BaseField field in module.Fields) {
                    UI_Control control = scene == UI_Scene.Flight ? field.uiControlFlight : field.uiControlEditor;
                    bool shown = scene == UI_Scene.Flight ? field.guiActive : field.guiActiveEditor;
                    if (!shown || !(control is UI_FloatRange) || (control.scene & scene) == 0) continue;
                    UIPartActionFloatRange range = NewItem<UIPartActionFloatRange>(field.name);
                    range.Setup(this, part, module, scene, control, field);
                }
            }
        }
        foreach (PartResource resource in part.Resources) {
            if (resource == null || !resource.isVisible) continue;
            UIPartActionResourceEditor editor = NewItem<UIPartActionResourceEditor>(resource.resourceName);
            editor.Setup(this, part, scene, null, resource);
        }
        Layout();
    }

    private T NewItem<T>(string name) where T : UIPartActionItem {
        T item = new GameObject(name).AddComponent<T>();
        item.transform.SetParent(transform, false);
        ListItems.Add(item);
        return item;
    }

    // 280 px wide, 30 px a row under a 40 px title, its top left beside the pointer and inside the screen.
    private void Layout() {
        if (windowTransform == null) return;
        Vector2 size = new Vector2(280f, 40f + 30f * ListItems.Count);
        Vector3 pointer = Input.mousePosition;
        float x = Mathf.Clamp(pointer.x + 16f, 0f, Mathf.Max(0f, Screen.width - size.x));
        float top = Mathf.Clamp(pointer.y, size.y, Mathf.Max(size.y, Screen.height));
        windowTransform.pivot = new Vector2(0f, 1f);
        windowTransform.sizeDelta = size;
        windowTransform.position = new Vector3(x, top, 0f);
    }
}

public abstract class UIPartActionItem : MonoBehaviour {
    protected UIPartActionWindow window;
    protected Part part;
    protected PartModule partModule;
    protected UI_Scene scene;
    protected UI_Control control;

    public Part Part { get { return part; } }

    public virtual void UpdateItem() { }
}

public abstract class UIPartActionFieldItem : UIPartActionItem {
    protected BaseField field;
    public BaseField Field { get { return field; } }

    public virtual void Setup(UIPartActionWindow window, Part part, PartModule partModule, UI_Scene scene, UI_Control control, BaseField field) {
        this.window = window; this.part = part; this.partModule = partModule; this.scene = scene; this.control = control; this.field = field;
    }
}

// A float field's slider. Showing a value the slider cannot hold (outside its range) makes the slider write its
// clamped value back to the field, as the slider's change event does in the game.
public class UIPartActionFloatRange : UIPartActionFieldItem {
    public Slider slider;

    public override void Setup(UIPartActionWindow window, Part part, PartModule partModule, UI_Scene scene, UI_Control control, BaseField field) {
        base.Setup(window, part, partModule, scene, control, field);
        slider = gameObject.AddComponent<Slider>();
        UI_FloatRange range = control as UI_FloatRange;
        slider.minValue = range != null ? range.minValue : 0f;
        slider.maxValue = range != null ? Mathf.Max(range.minValue, range.maxValue) : 1f;
        UpdateItem();
    }

    public override void UpdateItem() {
        if (field == null || partModule == null) return;
        float value = FieldValue();
        if (slider.value != value) SetSliderValue(value);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetSliderValue(float value) {
        slider.value = value;
        if (slider.value != value) OnValueChanged(slider.value);
    }

    // A value the player set on the slider (stepped by the range's increment) goes to the field and its symmetry counterparts.
    private void OnValueChanged(float value) {
        UI_FloatRange range = control as UI_FloatRange;
        if (range != null && range.stepIncrement > 0f && value > slider.minValue && value < slider.maxValue)
            value = Mathf.Clamp(slider.minValue + Mathf.Round((value - slider.minValue) / range.stepIncrement) * range.stepIncrement, slider.minValue, slider.maxValue);
        SetFieldValue(partModule, value);
        if (control == null || !control.affectSymCounterparts) return;
        foreach (Part counterpart in part.symmetryCounterparts) {
            if (counterpart == null) continue;
            int index = part.Modules.IndexOf(partModule);
            if (index >= 0 && index < counterpart.Modules.Count) SetFieldValue(counterpart.Modules[index], value);
        }
    }

    private void SetFieldValue(PartModule module, float value) {
        BaseField target = module == partModule ? field : module.Fields[field.name];
        if (target == null) return;
        object before = target.GetValue(module);
        target.SetValue(Convert.ChangeType(value, target.FieldType, CultureInfo.InvariantCulture), module);
        UI_Control targetControl = scene == UI_Scene.Flight ? target.uiControlFlight : target.uiControlEditor;
        if (targetControl != null && targetControl.onFieldChanged != null) targetControl.onFieldChanged(target, before);
    }

    private float FieldValue() {
        object value = field.GetValue(partModule);
        return value == null ? 0f : Convert.ToSingle(value, CultureInfo.InvariantCulture);
    }

    // Host hook: the player drags the slider to a value.
    public void HostSetSlider(float value) {
        slider.value = value;
        OnValueChanged(slider.value);
    }
}

public class UIPartActionResourceItem : UIPartActionItem {
    protected PartResource resource;
    public PartResource Resource { get { return resource; } }

    public virtual void Setup(UIPartActionWindow window, Part part, UI_Scene scene, UI_Control control, PartResource resource) {
        this.window = window; this.part = part; this.scene = scene; this.control = control; this.resource = resource;
    }

    // Copies an amount to the same resource on the part's symmetry counterparts, each within its own capacity.
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void SetSymCounterpartsAmount(double amount) {
        foreach (PartResource other in Counterparts()) other.amount = Math.Min(amount, other.maxAmount);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void SetSymCounterpartsFlowState(bool state) {
        foreach (PartResource other in Counterparts()) other.flowState = state;
    }

    private List<PartResource> Counterparts() {
        List<PartResource> result = new List<PartResource>();
        if (part == null || resource == null) return result;
        foreach (Part counterpart in part.symmetryCounterparts) {
            PartResource other = counterpart == null ? null : counterpart.Resources.Get(resource.resourceName);
            if (other != null) result.Add(other);
        }
        return result;
    }

    // Host hook: the flow toggle (the resource and its counterparts).
    public void HostSetFlowState(bool state) {
        if (resource == null) return;
        resource.flowState = state;
        SetSymCounterpartsFlowState(state);
    }
}

// The editor's resource amount slider and text field. The slider holds the amount in tenths, so whenever it takes a
// new amount (when the window opens, or the amount changed elsewhere) it writes back the amount rounded to 0.1 and
// copies it to the symmetry counterparts, as the game's slider event does.
public class UIPartActionResourceEditor : UIPartActionResourceItem {
    public Slider slider;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Setup(UIPartActionWindow window, Part part, UI_Scene scene, UI_Control control, PartResource resource) {
        base.Setup(window, part, scene, control, resource);
        slider = gameObject.AddComponent<Slider>();
        slider.minValue = 0f;
        slider.maxValue = (float)resource.maxAmount;
        float amount = (float)resource.amount;
        if (slider.value != amount) {
            slider.value = amount;
            OnSliderChanged(slider.value);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void UpdateItem() {
        if (resource == null || slider == null) return;
        slider.maxValue = (float)resource.maxAmount;
        float amount = (float)resource.amount;
        if (slider.value == amount) return;
        slider.value = amount;
        OnSliderChanged(slider.value);
    }

    // A typed amount (invariant number), kept within 0 and the capacity, for the resource and its counterparts.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnFieldInput(string text) {
        double amount;
        if (resource == null || !double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out amount)) return;
        amount = Math.Max(0d, Math.Min(resource.maxAmount, amount));
        resource.amount = amount;
        slider.value = (float)amount;
        SetSymCounterpartsAmount(amount);
        UpdateItem();
    }

    private void OnSliderChanged(float value) {
        resource.amount = Math.Round((double)value, 1, MidpointRounding.AwayFromZero);
        SetSymCounterpartsAmount(resource.amount);
    }

    // Host hooks: the player drags the slider, or types an amount into the field.
    public void HostSetSlider(float value) {
        slider.value = value;
        OnSliderChanged(slider.value);
    }

    public void HostType(string text) { OnFieldInput(text); }
}
