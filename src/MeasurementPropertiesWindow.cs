using System;
using System.Globalization;
using UnityEngine;

namespace CraftSettings
{
    /// <summary>
    /// The popup a right-click on a measuring pin opens: continue the measurement from the pin (a
    /// new section for a circle), recolor its measurement and, for a circle, set its size and
    /// shape and read its circumference and height. Edits are queued from OnGUI and run in Update.
    /// </summary>
    public sealed class MeasurementPropertiesWindow : MonoBehaviour
    {
        private const string LockId = "CraftHelper.MeasurementProperties";
        private const string FocusPrefix = "CraftHelper.MeasurementProperty.";
        /// <summary>
        /// A row of 24 px swatches, then three 20 px RGB slider rows, 6 px and 4 px apart.
        /// </summary>
        private const float PaletteHeight = 98f;
        private const int Swatches = 8;
        private readonly ContextPopupState popup = new ContextPopupState();
        private Rect window = new Rect(680f, 200f, 300f, 124f);
        private MeasurementPropertyRects rects;
        private bool scrolls, heightRow;
        private Vector2 scroll;
        private ModuleCraftRulerMarker selected;
        private ShipConstruct selectedShip;
        private string message = "";
        private Action operation;
        private bool clearFocus;
        private bool palette;
        /// <summary>
        /// The shape and the typed sizes are drafts. While sizeDirty is false they follow the
        /// circle, so a handle drag shows at once.
        /// </summary>
        private bool circleShape;
        private string majorText = "", minorText = "";
        private bool sizeDirty;
        /// <summary>
        /// A slider move sets colorDirty. Update then previews it, and the release of the mouse
        /// button commits the whole drag as one undo step.
        /// </summary>
        private Color draftColor;
        private bool colorDirty, colorEditing;

        private RulerController Ruler { get { return GetComponent<RulerController>(); } }

        public void OpenForMarker(ModuleCraftRulerMarker marker)
        {
            EditorLogic editor = EditorLogic.fetch;
            if (marker == null || marker.part == null || !popup.CanRetarget || editor == null || editor.ship == null
                || !editor.ship.parts.Contains(marker.part) || Ruler == null) return;
            // A color drag on the previous target is committed first, on the ship it was made on.
            FinishColor();
            selected = marker; selectedShip = editor.ship;
            popup.Open(Time.frameCount);
            operation = null; message = ""; palette = false; scroll = Vector2.zero;
            sizeDirty = false; FillSize();
            draftColor = marker.MarkerColor; colorDirty = false;
            if (marker.tool == 3) Ruler.SelectCircle(marker);
            // Opens 18 px right of the cursor, at least 8 px inside the screen edges.
            Vector2 cursor = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y);
            window.x = Mathf.Clamp(cursor.x + 18f, 8f, Mathf.Max(8f, Screen.width - window.width - 8f));
            window.y = Mathf.Clamp(cursor.y, 8f, Mathf.Max(8f, Screen.height - window.height - 8f));
        }

        /// <summary>
        /// Closes the popup on a second short right-click on its own pin. The opening click's frame
        /// never counts, and a pinned popup stays.
        /// </summary>
        public bool DismissSameTarget(Part part)
        {
            if (!popup.Visible || popup.Pinned || selected == null || selected.part != part
                || Time.frameCount <= popup.OpenedFrame) return false;
            EditorUiInput.RememberContextDismissal(part);
            Close();
            return true;
        }

        public bool PointerOverWindow()
        {
            return popup.Visible && window.Contains(new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y));
        }

        /// <summary>
        /// The selection lasts while its pin is on the ship it was opened on, or held.
        /// </summary>
        private void ValidateSelection()
        {
            EditorLogic editor = EditorLogic.fetch; ShipConstruct current = editor == null ? null : editor.ship;
            if (selected == null || current == null || selected.part == null
                || selectedShip != null && !ReferenceEquals(selectedShip, current)
                || !current.parts.Contains(selected.part) && EditorLogic.SelectedPart != selected.part)
            {
                selected = null; selectedShip = null; colorDirty = colorEditing = false;
            }
        }

        private void Update()
        {
            if (EditorUiVisibility.Hidden) return;
            ValidateSelection();
            if (!HighLogic.LoadedSceneIsEditor) { Close(); return; }
            if (!popup.Visible) return;
            if (selected == null) { Close(); return; }
            if (colorDirty)
            {
                colorDirty = false;
                if (Ruler.SetMeasurementColor(selected, draftColor, false)) colorEditing = true;
            }
            if (operation != null)
            {
                Action queued = operation;
                operation = null;
                queued();
                if (!popup.Visible) return;
            }
            ContextPopupRequest request = popup.PointerRequest(Time.frameCount, PointerOverWindow(),
                Input.GetMouseButtonDown(0), EditorUiInput.ShortRightClick);
            if (request == ContextPopupRequest.Dismiss)
            {
                EditorUiInput.RememberContextDismissal(selected.part); Close(); return;
            }
            if (request == ContextPopupRequest.Commit)
            {
                // A pinned popup with nothing pending keeps the click and stays open.
                if (popup.Pinned && !sizeDirty && !colorEditing) return;
                EditorUiInput.CaptureCurrentPointerGesture();
                QueueCommit(true);
            }
            if (!Input.GetMouseButton(0)) FinishColor();
        }

        private void OnGUI()
        {
            if (EditorUiVisibility.Hidden) { InputLockManager.RemoveControlLock(LockId); return; }
            ValidateSelection();
            if (clearFocus)
            {
                if (ContextPopupState.OwnsFocus(GUI.GetNameOfFocusedControl(), FocusPrefix)) GUI.FocusControl(null);
                clearFocus = false;
            }
            if (popup.Visible && selected != null && Ruler != null)
            {
                window.width = Mathf.Min(300f, Mathf.Max(180f, Screen.width - 24f));
                if (selected.tool == 3 && !sizeDirty) FillSize();
                Layout();
                window = ReferenceWindowLayout.Fit(window, window.width, rects.WindowHeight, Screen.width, Screen.height);
                window = Ui.FixedWindow(GetInstanceID(), window, DrawWindow, selected.tool == 3 ? "원 속성" : "측정 속성");
            }
            if (PointerOverWindow()) InputLockManager.SetControlLock(ControlTypes.MISC_TOOLS | ControlTypes.EDITOR_ICON_HOVER | ControlTypes.EDITOR_ICON_PICK, LockId);
            else InputLockManager.RemoveControlLock(LockId);
        }

        /// <summary>
        /// A body taller than the screen allows gets a scrollbar, which narrows the rows by 16 px.
        /// </summary>
        private void Layout()
        {
            bool circleTool = selected.tool == 3;
            heightRow = circleTool && Ruler.HasCircleSections(selected);
            scrolls = false;
            rects = MeasurementPropertyLayout.Calculate(window.width, circleTool, circleShape, palette, PaletteHeight,
                heightRow, MessageHeight(window.width - 24f), false);
            if (rects.WindowHeight <= Screen.height - 16f) return;
            scrolls = true;
            rects = MeasurementPropertyLayout.Calculate(window.width, circleTool, circleShape, palette, PaletteHeight,
                heightRow, MessageHeight(window.width - 40f), true);
        }

        private float MessageHeight(float width)
        {
            if (string.IsNullOrEmpty(message)) return 0f;
            return new GUIStyle(DarkTheme.Skin.label) { wordWrap = true }.CalcHeight(new GUIContent(L10n.Text(message)), Mathf.Max(1f, width));
        }

        private void DrawWindow(int id)
        {
            DarkTheme.DrawWindowBody(window.width, window.height, false);
            bool confirm = ContextPopupUi.ConfirmRequested(FocusPrefix, PointerOverWindow());
            // The Enter is consumed so the fields below do not also handle it.
            if (confirm) Event.current.Use();
            if (ContextPopupUi.PinButton(window.width, popup.Pinned)) popup.TogglePinned();
            Rect body = new Rect(12f, 44f, window.width - 24f, Mathf.Max(1f, window.height - 56f));
            if (scrolls) scroll = GUI.BeginScrollView(body, scroll, new Rect(0f, 0f, rects.Width, rects.BodyHeight), false, true);
            else { scroll = Vector2.zero; GUI.BeginGroup(body); }
            DrawBody();
            if (scrolls) GUI.EndScrollView(); else GUI.EndGroup();
            if (confirm) QueueCommit(false);
            GUI.DragWindow(new Rect(0f, 0f, window.width - 42f, 32f));
        }

        private void DrawBody()
        {
            bool circleTool = selected.tool == 3;
            var left = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleLeft };
            var right = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleRight };
            // A left press inside the popup but off the size fields applies the typed size.
            Event current = Event.current;
            if (sizeDirty && current.type == EventType.MouseDown && current.button == 0
                && !rects.Major.Contains(current.mousePosition) && !(!circleShape && rects.Minor.Contains(current.mousePosition)))
                QueueCommit(false);

            GUI.Label(rects.AddLabel, L10n.Text(circleTool ? "단면 추가" : "핀 추가"), left);
            if (GUI.Button(rects.Add, new GUIContent("+", L10n.Text(circleTool ? "단면 추가" : "핀 추가")), GUI.skin.button)) QueueAdd();

            GUI.Label(rects.ColorLabel, L10n.Text("색상"), left);
            if (!colorDirty && !colorEditing) draftColor = selected.MarkerColor;
            if (GUI.Button(rects.Color, GUIContent.none, GUI.skin.button)) palette = !palette;
            DrawSwatch(new Rect(rects.Color.x + 4f, rects.Color.y + 4f, rects.Color.width - 8f, rects.Color.height - 8f), draftColor);
            if (palette) DrawPalette(rects.Palette);

            if (circleTool)
            {
                GUI.Label(rects.Size, L10n.Text("크기"), new GUIStyle(left) { fontStyle = FontStyle.Bold });
                Rect round = new Rect(rects.Shape.x, rects.Shape.y, rects.Shape.width * 0.5f - 2f, rects.Shape.height);
                Rect oval = new Rect(rects.Shape.x + rects.Shape.width * 0.5f + 2f, rects.Shape.y, rects.Shape.width * 0.5f - 2f, rects.Shape.height);
                // Choosing the circle applies at once; an ellipse waits for the minor axis.
                if (GUI.Toggle(round, circleShape, L10n.Text("원"), GUI.skin.button) && !circleShape)
                {
                    circleShape = true; sizeDirty = true; QueueCommit(false);
                }
                if (GUI.Toggle(oval, !circleShape, L10n.Text("타원"), GUI.skin.button) && circleShape)
                {
                    circleShape = false; sizeDirty = true;
                }
                var field = new GUIStyle(GUI.skin.textField) { alignment = TextAnchor.MiddleRight };
                GUI.Label(rects.MajorLabel, L10n.Text(circleShape ? "지름" : "장축"), left);
                GUI.SetNextControlName(FocusPrefix + "major");
                string typed = NumericDraft.Filter(majorText, GUI.TextField(rects.Major, NumericDraft.Display(majorText), field));
                if (typed != majorText) { majorText = typed; sizeDirty = true; }
                GUI.Label(rects.MajorUnit, EditorPreferences.LengthUnit, right);
                if (!circleShape)
                {
                    GUI.Label(rects.MinorLabel, L10n.Text("단축"), left);
                    GUI.SetNextControlName(FocusPrefix + "minor");
                    typed = NumericDraft.Filter(minorText, GUI.TextField(rects.Minor, NumericDraft.Display(minorText), field));
                    if (typed != minorText) { minorText = typed; sizeDirty = true; }
                    GUI.Label(rects.MinorUnit, EditorPreferences.LengthUnit, right);
                }
                GUI.Label(rects.CircumferenceLabel, L10n.Text("둘레"), left);
                GUI.Label(rects.Circumference, EditorPreferences.MeasurementLength(Ruler.CircleCircumference(selected)), right);
                if (heightRow)
                {
                    GUI.Label(rects.HeightLabel, L10n.Text("높이"), left);
                    GUI.Label(rects.HeightValue, EditorPreferences.MeasurementLength(Ruler.CircleHeight(selected)), right);
                }
            }
            if (!string.IsNullOrEmpty(message))
                GUI.Label(rects.Message, L10n.Text(message), new GUIStyle(GUI.skin.label) { wordWrap = true });
        }

        /// <summary>
        /// The swatches are the pin pair colors 0 to 7; a click applies one as a single undo step.
        /// The R, G and B sliders preview while dragged.
        /// </summary>
        private void DrawPalette(Rect area)
        {
            float width = (area.width - (Swatches - 1) * 4f) / Swatches;
            for (int i = 0; i < Swatches; i++)
            {
                Color color = PinVisual.PairColor(i, null);
                Rect swatch = new Rect(area.x + i * (width + 4f), area.y, Mathf.Max(1f, width), 24f);
                if (GUI.Button(swatch, GUIContent.none, GUI.skin.button)) QueueColor(color);
                DrawSwatch(new Rect(swatch.x + 3f, swatch.y + 3f, swatch.width - 6f, swatch.height - 6f), color);
            }
            string[] channels = { "R", "G", "B" };
            for (int c = 0; c < 3; c++)
            {
                Rect row = new Rect(area.x, area.y + 30f + c * 24f, area.width, 20f);
                GUI.Label(new Rect(row.x, row.y, 16f, row.height), channels[c]);
                float value = c == 0 ? draftColor.r : c == 1 ? draftColor.g : draftColor.b;
                float sliderHeight = GUI.skin.horizontalSlider.fixedHeight > 0f ? GUI.skin.horizontalSlider.fixedHeight : 6f;
                float next = GUI.HorizontalSlider(new Rect(row.x + 20f, row.center.y - sliderHeight * 0.5f,
                    Mathf.Max(1f, row.width - 60f), sliderHeight), value, 0f, 1f);
                GUI.Label(new Rect(row.xMax - 36f, row.y, 36f, row.height),
                    Mathf.RoundToInt(value * 255f).ToString(CultureInfo.InvariantCulture),
                    new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleRight });
                if (Mathf.Abs(next - value) < 0.0001f) continue;
                if (c == 0) draftColor.r = next; else if (c == 1) draftColor.g = next; else draftColor.b = next;
                colorDirty = true;
            }
        }

        private static void DrawSwatch(Rect rect, Color color)
        {
            if (Event.current.type != EventType.Repaint) return;
            Color saved = GUI.color;
            GUI.color = new Color(color.r, color.g, color.b, 1f);
            GUI.DrawTexture(rect, Texture2D.whiteTexture);
            GUI.color = saved;
        }

        /// <summary>
        /// Sizes shown in the active unit, with '.' as the separator so TryNumber reads them back.
        /// </summary>
        private void FillSize()
        {
            var center = selected == null || Ruler == null ? null : Ruler.CircleCenter(selected);
            if (center == null) return;
            float a = Mathf.Abs(center.circleRadiusX), b = Mathf.Abs(center.circleRadiusY);
            circleShape = CircleMath.IsCircle(a, b);
            majorText = EditorPreferences.DisplayLength(Mathf.Max(a, b) * 2f).ToString("0.####", CultureInfo.InvariantCulture);
            minorText = EditorPreferences.DisplayLength(Mathf.Min(a, b) * 2f).ToString("0.####", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The target and ship are captured now. The operation is dropped if either has changed by
        /// the time Update runs it.
        /// </summary>
        private bool Current(ModuleCraftRulerMarker target, ShipConstruct ship)
        {
            return target != null && selected == target && ReferenceEquals(selectedShip, ship) && EditorLogic.fetch != null
                && ReferenceEquals(EditorLogic.fetch.ship, ship) && target.part != null && ship.parts.Contains(target.part);
        }

        /// <summary>
        /// A length or angle pin starts a new pin from itself, and the popup closes for the
        /// placement. A circle gets a new section above its highest one.
        /// </summary>
        private void QueueAdd()
        {
            ModuleCraftRulerMarker target = selected; ShipConstruct ship = selectedShip;
            operation = delegate
            {
                if (!Current(target, ship)) return;
                FinishColor();
                RulerController ruler = Ruler;
                if (target.tool == 3)
                {
                    message = ruler.AddCircleSection(target) ? "" : ruler.Message ?? "";
                    return;
                }
                if (ruler.BeginFrom(target)) Close();
                else message = ruler.Message ?? "";
            };
        }

        private void QueueColor(Color color)
        {
            ModuleCraftRulerMarker target = selected; ShipConstruct ship = selectedShip;
            operation = delegate
            {
                if (!Current(target, ship)) return;
                draftColor = color; colorDirty = false;
                Ruler.SetMeasurementColor(target, color, true);
                colorEditing = false;
            };
        }

        /// <summary>
        /// Closes the color edit the sliders opened: one modified event and one more backup.
        /// </summary>
        private void FinishColor()
        {
            if (colorDirty && selected != null && Ruler != null && Ruler.SetMeasurementColor(selected, draftColor, false))
                colorEditing = true;
            colorDirty = false;
            if (!colorEditing) return;
            colorEditing = false;
            if (selected != null && Ruler != null) Ruler.SetMeasurementColor(selected, draftColor, true);
        }

        private void QueueCommit(bool dismiss)
        {
            operation = delegate
            {
                FinishColor();
                if (!CommitSize()) return;
                clearFocus = true; popup.Applied(true, dismiss);
                if (!popup.Visible) Close();
            };
        }

        /// <summary>
        /// Typed sizes are in the active unit. A circle takes only the diameter.
        /// </summary>
        private bool CommitSize()
        {
            if (!sizeDirty || selected == null) return true;
            if (selected.tool != 3) { sizeDirty = false; return true; }
            double major, minor = 0.0;
            if (!PropertyOverrides.TryNumber(majorText, out major) || !circleShape && !PropertyOverrides.TryNumber(minorText, out minor))
            {
                message = "길이를 확인하세요. 최소 0.002 m이며 장축은 단축 이상이어야 합니다."; return false;
            }
            float majorMetres = (float)EditorPreferences.ToMetres(major);
            float minorMetres = circleShape ? majorMetres : (float)EditorPreferences.ToMetres(minor);
            string error;
            if (!Ruler.SetCircleDimensions(selected, majorMetres, minorMetres, circleShape, out error))
            {
                message = error; return false;
            }
            sizeDirty = false; FillSize(); message = ""; return true;
        }

        private void Close()
        {
            FinishColor();
            popup.Close(); operation = null; clearFocus = true; palette = false; sizeDirty = false;
        }

        private void OnDisable() { Close(); InputLockManager.RemoveControlLock(LockId); }
        private void OnDestroy() { Close(); InputLockManager.RemoveControlLock(LockId); }
    }
}
