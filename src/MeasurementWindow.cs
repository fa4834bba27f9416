using System;
using UnityEngine;

namespace CraftSettings
{
    /// <summary>
    /// The measuring dock: four icon buttons in EditorDockRects.Measurements that start the
    /// length, angle and circle tools and remove or restore every pin. It shows only while the
    /// main UI does. Clicks are queued and run in Update, outside GUI event handling.
    /// </summary>
    public sealed class MeasurementWindow : MonoBehaviour
    {
        private const string LockId = "CraftHelper.MeasurementDock";
        private Action pendingAction;

        /// <summary>
        /// Hidden outside the editor and whenever the addon on the same object hides its main UI;
        /// without an addon only the scene decides.
        /// </summary>
        private bool Shown
        {
            get
            {
                if (!HighLogic.LoadedSceneIsEditor || EditorUiVisibility.Hidden) return false;
                var main = GetComponent<CraftSettingsAddon>();
                return main == null || main.MainUiVisible;
            }
        }

        private static Rect Dock { get { return EditorDockPlacement.Current(360f).Measurements; } }

        public bool PointerOverWindow()
        {
            // Input.mousePosition counts y from the bottom and GUI rects from the top.
            return Shown && Dock.Contains(new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y));
        }

        /// <summary>
        /// The addon's sidebar geometry in window space: 34 px buttons, 42 px apart, 6 px in from
        /// the dock edge. Four of them fill the 172 px dock.
        /// </summary>
        private static Rect ButtonRect(int index) { return new Rect(6f, 6f + index * EditorDockLayout.RowPitch, EditorDockLayout.ButtonSize, EditorDockLayout.ButtonSize); }

        private static string Label(int index, bool hiddenPins)
        {
            return index == 0 ? "길이 측정" : index == 1 ? "각도 측정" : index == 2 ? "원 측정" :
                hiddenPins ? "핀 되돌리기" : "모든 핀 제거";
        }

        private void Update()
        {
            Action action = pendingAction;
            pendingAction = null;
            if (action == null || !Shown) return;
            try { action(); }
            catch (Exception e) { Debug.LogException(e); Ui.Message(e.Message, 5f); }
        }

        private void OnGUI()
        {
            if (!Shown) { InputLockManager.RemoveControlLock(LockId); return; }
            var ruler = GetComponent<RulerController>();
            if (ruler == null) return;
            Rect dock = Dock;
            bool hidden = ruler.HasHiddenPins;
            DarkTheme.DockWindow(GetInstanceID(), dock, id => Draw(ruler, hidden), null, false);
            for (int i = 0; i < 4; i++)
            {
                Rect button = ButtonRect(i);
                DarkTheme.DrawDockTooltip(new Rect(dock.x + button.x, dock.y + button.y, button.width, button.height),
                    L10n.Text(Label(i, hidden)));
            }
            if (PointerOverWindow()) InputLockManager.SetControlLock((ControlTypes)57040923788288UL, LockId);
            else InputLockManager.RemoveControlLock(LockId);
        }

        private void Draw(RulerController ruler, bool hiddenPins)
        {
            string[] icons = { "measure_length", "measure_angle", "measure_circle", hiddenPins ? "restore_pins" : "remove_all_pins" };
            for (int i = 0; i < icons.Length; i++)
            {
                if (!DarkTheme.SidebarButton(ButtonRect(i), icons[i], L10n.Text(Label(i, hiddenPins)), false)) continue;
                int tool = i;
                GUI.FocusControl(null);
                pendingAction = () => Run(ruler, tool);
            }
        }

        /// <summary>
        /// The ruler reports a refused start or the outcome of the pin toggle only through Message,
        /// and draws it only while placing, so it is shown here.
        /// </summary>
        private void Run(RulerController ruler, int tool)
        {
            if (ruler == null) return;
            if (tool == 3)
            {
                // A busy removal returns without a new message, so nothing stale is shown.
                if (HelperRemovalSnapshot.Busy) return;
                ruler.TogglePins();
                if (!string.IsNullOrEmpty(ruler.Message)) Ui.Message(ruler.Message, 5f, ScreenMessageStyle.UPPER_LEFT);
                return;
            }
            // Other part-picking modes stand aside, as they do for the part properties pick.
            var images = GetComponent<ReferenceImageController>();
            if (images != null) images.CancelSelection();
            var properties = GetComponent<PartPropertyEditor>();
            if (properties != null) properties.CancelSelection();
            bool started = tool == 0 ? ruler.Begin() : tool == 1 ? ruler.BeginAngle() : ruler.BeginCircle();
            if (!started) Ui.Message(ruler.Message, 5f, ScreenMessageStyle.UPPER_LEFT);
        }

        private void OnDisable() { InputLockManager.RemoveControlLock(LockId); }
        private void OnDestroy() { InputLockManager.RemoveControlLock(LockId); }
    }
}
