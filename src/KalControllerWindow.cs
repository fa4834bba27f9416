/*
 * Draws an editor-scene transport bar for one selected ModuleRoboticController, plus an optional
 * key editor window and its pop-ups, and keeps that selection in step with the craft being edited.
 * Update runs the pending edit ticks, rebuilds the controller roster from the editor ship and
 * re-follows delay-linked axes every 0.15 s. LateUpdate highlights the part of the controller
 * under the pointer. OnGUI lays out and draws the bar, its dropdown menu, the editor window and
 * pop-ups, then sets or clears an input lock depending on where the pointer is. The selected
 * controller, the controllers list, the menu number and the visible/editorVisible flags are shared
 * by all of these. Switching controllers goes through SelectController, which discards
 * per-controller drafts and gestures before the swap.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Expansions.Serenity;
using KSP.UI.Screens;
using UnityEngine;

namespace CraftSettings
{
    [DefaultExecutionOrder(-1300)]
    public sealed partial class KalControllerWindow : MonoBehaviour
    {
        const string PickLock = "CraftSettings.KalPick";
        /// <summary>
        /// Name of the InputLockManager control lock held while the pointer is over any of this UI.
        /// It is removed when the bar closes, when the editor UI is hidden, or when the pointer
        /// leaves.
        /// </summary>
        const string WindowLock = "CraftSettings.KalWindow";
        const BindingFlags Flags = BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance;
        const string SpeedControl="CraftHelper.KalSpeed", LengthControl="CraftHelper.KalSequenceLength", ControllerNameInput="CraftHelper.ControllerName", DelayInputControl="CraftHelper.KalDelaySeconds", UniformCountControl="CraftHelper.KalUniformCount";
        const int GraphEditHint=4497688;
        bool visible, sliderChanged, editorVisible, scrubbing;
        ModuleRoboticController controller;
        KalTransportRects transport;
        Rect menuRect;
        /// <summary>
        /// menu holds the open dropdown, with 0 meaning none. The draw code opens 1 for priority, 2
        /// for loop mode and 3 for direction, and 4 is the controller picker, whose rect is sized
        /// from the roster count.
        /// </summary>
        int menu, scrubControl, speedSliderControl;
        Texture2D firstIcon,lastIcon,playIcon,pauseIcon;
        Texture2D powerIcon;
        Vector2 controllerMenuScroll;
        ShipConstruct controllerRosterShip;
        /// <summary>
        /// Unscaled time before which a non-forced roster sync with an unchanged ship is skipped.
        /// It is set 0.15 s ahead on each rebuild.
        /// </summary>
        float nextControllerRosterRefresh;
        /// <summary>
        /// Next unscaled time at which delay-linked axes are followed. SelectController zeroes it
        /// so the new controller is followed on the next Update.
        /// </summary>
        float nextFollow;
        ModuleRoboticController lengthController;
        string lengthText;
        float lengthObserved;
        bool lengthDirty,lengthFocused;
        ModuleRoboticController nameDraftOwner,nameCommitOwner,actionGroupRequest,actionGroupOwner;
        string controllerNameDraft,controllerNameBaseline,nameCommitValue,nameCommitBaseline;
        bool nameWasFocused,nameDirty,nameEnterPending,nameEscapePending;
        bool actionGroupObserved;
        /// <summary>
        /// Starts at negative infinity, which is earlier than any real Time value.
        /// </summary>
        float actionGroupStarted=float.NegativeInfinity;
        TrackView eventAddTrack;
        ModuleRoboticController eventAddController;
        string eventAddSignature;
        float eventAddSeconds;
        KalEventKeyPlan eventAddPlan;
        EventRemovalRequest eventRemoval;
        int graphEditControl,graphReleasedControl,graphEditKind;
        TrackView graphEditTrack,graphSelectedTrack;
        ModuleRoboticController graphEditController;
        string graphEditSignature,graphRowTime,graphRowValue;
        float graphEditLength,graphSelectedTime,graphInitialPosition;
        bool graphSelectedPlayhead,graphChanged,graphPlaybackChanged,graphPlaybackWasPlaying,graphPlaybackPaused;
        Vector2 graphStartPointer,graphScreenTopLeft,graphScreenBottomRight,graphLastScreenPointer;
        Rect graphCapturedPlot;
        KalCurveViewport graphStartView;
        KalCurveScale graphStartScale;
        KalPoint[] graphOriginalPoints,graphPreviewPoints;
        Keyframe[] graphOriginalKeys;
        List<KalDelayLink> graphOriginalLinks;
        KeyView graphEditRow;
        TrackView graphInsertTrack;
        ModuleRoboticController graphInsertOwner;
        string graphInsertSignature;
        float graphInsertTime,graphInsertValue;
        ModuleRoboticController keyEditorController;
        TrackView selectedEditorTrack,pendingEditorTrack;
        Vector2 keySidebarScroll,keyRowsScroll;
        KalKeyEditorRects keyEditorRects;
        int keyEditorGraphControl,keyEditorGraphReleasedControl;
        TrackView keyInputTrack,keyCommitTrack;
        KeyView keyInputRow,keyCommitRow;
        object keyInputOwner,keyCommitOwner;
        string keyInputName,keyInputSignature,keyCommitSignature;
        int keyInputIndex,keyInputKeyboardControl,keyCommitIndex;
        bool keyInputFocused,keyInputEnterPending;
        TrackView delayPopupTrack;
        object delayPopupController;
        KeyView delayPopupDraft;
        string delayPopupSignature;
        int delayPopupIndex;
        float delayPopupKeyTime;
        bool delayPopupFocus,delayPopupPosition,delayPopupEnterPending,delayPopupEscapePending,delayPopupInputFocused;
        int delayPopupKeyboardControl;
        Vector2 delayPopupAnchor;
        TrackView revealGraphTrack;
        float revealGraphTime;
        bool revealGraphRow;
        Texture2D selectedKeyRowTexture;
        GUIStyle selectedKeyRowStyle;
        Part keySidebarHoverPart,keySidebarStablePart;
        ShipConstruct keySidebarHoverShip;
        Rect keySidebarHoverViewport,keySidebarHoverCard;
        float keySidebarStableSince,keySidebarNextMembership;
        bool keySidebarMembership;
        float nextTrackRefresh;
        TrackView uniformPopupTrack;
        ModuleRoboticController uniformPopupOwner;
        EditorLogic uniformEditor;
        ShipConstruct uniformShip;
        Part uniformRoot;
        Part[] uniformParts, uniformParents;
        float uniformSeconds;
        string uniformSignature;
        KalWaveformData uniformSnapshot;
        bool uniformFocus,uniformInputFocused,uniformEnterPending,uniformEscapePending,uniformPending;
        int uniformKeyboardControl,uniformRequestCount;
        /// <summary>
        /// Static, so every instance of this window shares one waveform clipboard.
        /// </summary>
        static KalWaveformData waveformClipboard;
        TrackView waveformRequestTrack;
        ModuleRoboticController waveformRequestOwner;
        string waveformRequestSignature;
        KalWaveformData waveformRequestSnapshot;
        int waveformRequest;
        /// <summary>
        /// Keeps the length strictly positive: a SequenceLength of 0, or a negative one, reads as
        /// 0.0001. Reading it needs a non-null controller.
        /// </summary>
        float SequenceSeconds
        {
            get { return Mathf.Max(controller.SequenceLength, 0.0001f); }
        }
        /// <summary>
        /// Toggles only the transport bar; the editor window keeps its own flag. Showing forces a
        /// roster rebuild so the bar opens on current data. Hiding closes any dropdown, ends scrub
        /// and speed-slider drags, and drops the input lock.
        /// </summary>
        public void Open()
        {
            visible=!visible;
            if(visible)
            {
                SyncControllerRoster(true);
            }
            else
            {
                menu=0;
                ReleaseScrub();
                ReleaseSpeedSlider();
                InputLockManager.RemoveControlLock(WindowLock);
            }
        }
        public void CancelSelection()
        {
            menu=0;
        }
        /// <summary>
        /// Always false in this class.
        /// </summary>
        public bool SelectionActive { get { return false; } }
        /// <summary>
        /// Unity's mouse y counts up from the bottom while GUI rects count down, so y is flipped:
        /// at Screen.height 1080 a mouse y of 100 becomes 980. Pop-ups and the editor window are
        /// checked before the bar's own visibility, so they block input even with the bar hidden.
        /// While any dropdown is open the whole screen counts as over the window.
        /// </summary>
        public bool PointerOverWindow()
        {
            Vector2 mouse=new Vector2(Input.mousePosition.x,Screen.height-Input.mousePosition.y);
            if (PointerOverDelayPopup()||PointerOverUniformPlacementPopup()) return true;
            if(editorVisible&&window.Contains(mouse)) return true;
            if(!visible) return false;

            CraftSettingsAddon addon=GetComponent<CraftSettingsAddon>();
            if(addon!=null&&!addon.MainUiVisible) return false;
            if(menu==0)
            {
                return TransportBounds().Panel.Contains(mouse);
            }
            return true;
        }
        /// <summary>
        /// Lays the bar out from the screen size and the left edge of a 360-wide dock sidebar. It
        /// also passes whether a warning is present, since the warning label is drawn below the
        /// ruler.
        /// </summary>
        KalTransportRects TransportBounds()
        {
            float width=Screen.width,height=Screen.height;
            Rect dock=EditorDockPlacement.Current(360f).Sidebar;
            return KalTimelineLayout.Calculate(width,height,dock.x,!string.IsNullOrEmpty(warning));
        }
        /// <summary>
        /// A rebuild happens at once when forced, when the editor ship object changes, or when the
        /// selected controller's part has left the ship. Otherwise
        /// `!visible&amp;&amp;!editorVisible||time&lt;next` groups as (no window shown) OR
        /// (throttle pending), so a rebuild needs a shown window and 0.15 s since the last one.
        /// Outside the editor the ship is null and the roster becomes empty.
        /// </summary>
        void SyncControllerRoster(bool force=false)
        {
            ShipConstruct ship=HighLogic.LoadedSceneIsEditor&&EditorLogic.fetch!=null?EditorLogic.fetch.ship:null;
            bool detached=controller!=null&&(ship==null||ship.parts==null||!ship.parts.Contains(controller.part));
            if(!force&&ReferenceEquals(ship,controllerRosterShip)&&!detached)
            {
                if(!visible&&!editorVisible||Time.unscaledTime<nextControllerRosterRefresh) return;
            }
            controllerRosterShip=ship;
            nextControllerRosterRefresh=Time.unscaledTime+0.15f;
            var captured=ship==null||ship.parts==null?new List<ModuleRoboticController>():KalControllerRoster.Capture(ship.parts.Where(part=>part!=null),EditorLogic.RootPart,part=>part.Modules==null?Enumerable.Empty<ModuleRoboticController>():part.Modules.OfType<ModuleRoboticController>().Where(item=>item!=null));
            controllers.Clear(); controllers.AddRange(captured);
            // Resolve chooses which controller stays selected from the new roster. Only a
            // different result goes through SelectController, so a still-valid selection keeps its
            // drafts.
            var resolved=KalControllerRoster.Resolve(controllers,controller);
            if(!ReferenceEquals(resolved,controller)) SelectController(resolved);
            // The picker cannot stay open over an empty list.
            if(menu==4&&controllers.Count==0) menu=0;
        }
        /// <summary>
        /// Returns early for the same controller, so drafts survive re-selection. Otherwise it
        /// clears the name, key-editor, delay-popup and length drafts and ends both drags before
        /// `controller` changes. A pending slider change is reported once for the old controller,
        /// and only if its part is still on the editor ship.
        /// </summary>
        void SelectController(ModuleRoboticController next)
        {
            if(ReferenceEquals(next,controller))return;
            ResetControllerNameDraft(); ResetKeyEditorSelection();ResetDelayPopup();ResetSequenceLengthDraft();ReleaseScrub();ReleaseSpeedSlider();
            if(sliderChanged){sliderChanged=false;if(controller!=null&&EditorLogic.fetch!=null&&EditorLogic.fetch.ship!=null&&EditorLogic.fetch.ship.parts.Contains(controller.part))Notify();}
            controller=next;tracks.Clear();warning="";nextFollow=0;
            // Uses the controller's stored window width when positive, else 850.
            if(controller!=null)requestedEditorWidth=controller.WindowSize.x>0?controller.WindowSize.x:850;
        }

        /// <summary>
        /// Returns a localized placeholder for null. A custom name is flattened to one line and
        /// trimmed; if it is empty or just repeats the part title, the localized part name is used
        /// instead. With withOrdinal, the 1-based roster position is prefixed, so the third entry
        /// reads "#3  name". A controller missing from the list gets no prefix.
        /// </summary>
        string ControllerCaption(ModuleRoboticController item, bool withOrdinal)
        {
            if (item == null) return L10n.Text("컨트롤러") + " · " + L10n.Text("없음");
            string custom = KalCaption.OneLine(item.displayName).Trim();
            if (string.IsNullOrEmpty(custom) || (item.part != null && item.part.partInfo != null &&
                custom == item.part.partInfo.title))
                custom = LocalizedEditorPartName(item.part);
            int index = controllers.FindIndex(candidate => ReferenceEquals(candidate, item));
            return !withOrdinal || index < 0 ? custom : "#" + (index + 1) + "  " + custom;
        }
        /// <summary>
        /// The sidebar hover tick runs before any early return, so it keeps running while the bar
        /// is hidden or the application is unfocused.
        /// </summary>
        void LateUpdate()
        {
            TickKeySidebarHover();

            if(!HighLogic.LoadedSceneIsEditor || !visible || !Application.isFocused)return;
            CraftSettingsAddon addon=GetComponent<CraftSettingsAddon>();
            if(addon!=null&&!addon.MainUiVisible)return;

            Vector2 mouse=new Vector2(Input.mousePosition.x,Screen.height-Input.mousePosition.y);
            ModuleRoboticController highlighted=null;
            // In picker mode the hovered row is found from the scroll offset and the row count.
            if(menu==4)
            {
                int hovered=KalControllerPickerGeometry.HoverIndex(mouse,menuRect,controllerMenuScroll.y,controllers.Count);
                if(hovered>=0)highlighted=controllers[hovered];
            }
            else
            {
                KalTransportRects current=TransportBounds();
                // The Name rect is relative to the panel, so it is shifted by the panel origin
                // before testing it against the screen-space mouse.
                Rect nameRect=current.Name;nameRect.x+=current.Panel.x;nameRect.y+=current.Panel.y;
                if(nameRect.Contains(mouse))highlighted=controller;
            }
            ShipConstruct ship=EditorLogic.fetch==null?null:EditorLogic.fetch.ship;
            // Only parts still on the current editor ship are highlighted.
            if(highlighted!=null && highlighted.part!=null && ship!=null && ship.parts.Contains(highlighted.part) && highlighted.part.highlighter!=null)
                highlighted.part.highlighter.On();
        }
        void Update()
        {
            // The edit ticks run before the hidden-UI check and the roster sync, so queued commits
            // still apply to the controller they were made on.
            TickKeyInputCommit();
            TickEventKeyAdd();
            TickEventKeyRemoval();
            TickKeyEditorGraphGesture();
            if(editorVisible)TickKeyEditorThumbnails();
            CraftSettingsAddon addon=GetComponent<CraftSettingsAddon>();
            // With the main UI hidden, open menus, length focus and drag gestures are dropped so
            // nothing stays captured while invisible.
            if(addon!=null&&!addon.MainUiVisible){menu=0;lengthFocused=false;ReleaseScrub();ReleaseSpeedSlider();}
            FinishSliders();
            SyncControllerRoster();
            TickKalEditorActions();
            TickWaveformTools();
            if(controller!=null&&Time.unscaledTime>=nextFollow)
            {
                nextFollow=Time.unscaledTime+0.15f;
                // Only axes with a time curve and at least one delay link are followed.
                foreach(ControlledAxis axis in controller.ControlledAxes)
                    if(axis!=null && axis.timeValue!=null && KalDelayLinks.Get(axis).Count>0)Follow(axis);
            }
            if(menu!=0&&Input.GetKeyDown(KeyCode.Escape))menu=0;
        }
        void OnGUI()
        {
            // When the editor UI is hidden, the lock is released and nothing is drawn or handled.
            if (EditorUiVisibility.Hidden)
            {
                InputLockManager.RemoveControlLock(WindowLock);
                return;
            }
            HandleUniformPlacementKeyboard();
            // While the uniform placement pop-up is open, only its keyboard handler runs, so it
            // alone receives key events. All keyboard handlers run before any drawing.
            if(uniformPopupTrack==null){HandleKeyInputKeyboard();HandleControllerNameKeyboard();HandleDelayPopupKeyboard();}
            if(!visible&&!editorVisible){ReleaseScrub();ReleaseSpeedSlider();InputLockManager.RemoveControlLock(WindowLock);return;}
            CraftSettingsAddon addon=GetComponent<CraftSettingsAddon>();
            if(visible&&(addon==null||addon.MainUiVisible)){
                transport=TransportBounds();
                // The picker rect is recomputed every frame from the panel, the name button and
                // the roster count.
                if(menu==4)menuRect=KalControllerPickerGeometry.Menu(transport.Panel,transport.Name,controllers.Count,Screen.width,Screen.height);
                Event e=Event.current;
                if(controller!=null && uniformPopupTrack==null){Rect length=transport.Length;length.position+=transport.Panel.position;CommitSequenceLengthOnOutsideClick(length);}
                // A click outside both the menu and the panel closes the menu. The click is
                // captured and consumed so it does not fall through to the editor beneath.
                if(menu!=0 && e.type==EventType.MouseDown && !menuRect.Contains(e.mousePosition) && !transport.Panel.Contains(e.mousePosition)){menu=0;EditorUiInput.CaptureCurrentPointerGesture();e.Use();}
                // The bar is greyed out while the uniform placement pop-up is open, and
                // GUI.enabled is restored after drawing.
                bool enabled=GUI.enabled;GUI.enabled=enabled&&uniformPopupTrack==null;
                DrawTransportWindow();
                if(menu!=0)DarkTheme.DockWindow(GetInstanceID()^14609,menuRect,DrawTransportMenu,null,false);
                GUI.enabled=enabled;
                if(controller!=null){
                    Rect nameRect=transport.Name;
                    nameRect.x+=transport.Panel.x;
                    nameRect.y+=transport.Panel.y;
                    DarkTheme.DrawDockTooltip(nameRect,ControllerCaption(controller,true));
                }
            }
            if(editorVisible){
                // Keeps the editor window inside the screen at the requested width before drawing
                // it.
                window=KalTimelineLayout.EditorFit(window,Screen.width,Screen.height,requestedEditorWidth);
                bool enabled=GUI.enabled;GUI.enabled=enabled&&uniformPopupTrack==null;
                window=Ui.FixedWindow(GetInstanceID(),window,DrawEditor,"KAL 컨트롤러 키 편집기");GUI.enabled=enabled;
                DrawDelayPopup();DrawUniformPlacementPopup();
                if(controller!=null){
                    // The controller selector rect is relative to the editor window, so it is
                    // offset by the window position for the tooltip.
                    Rect selector=keyEditorRects.Controller;
                    selector.x+=window.x;
                    selector.y+=window.y;
                    DarkTheme.DrawDockTooltip(selector,ControllerCaption(controller,false));
                }
            }
            // The lock is re-evaluated every GUI event: set while the pointer is over any part of
            // this UI, otherwise removed.
            if(PointerOverWindow()){InputLockManager.SetControlLock((ControlTypes)57040923788288L,WindowLock);}
            else InputLockManager.RemoveControlLock(WindowLock);
        }
        /// <summary>
        /// Window callback; all transport rects are relative to the panel. The name button is
        /// disabled with an empty roster. Its caption is fitted to the button width minus 12 px
        /// padding and the chevron width, then the chevron is appended.
        /// </summary>
        void DrawTransport(int id)
        {
            GUIStyle nameStyle=ControllerNameStyle();
            string name=ControllerCaption(controller,true);
            float chevronWidth=nameStyle.CalcSize(new GUIContent(" ▴")).x;
            bool enabled=GUI.enabled;
            GUI.enabled=enabled && controllers.Count>0;
            if(DarkTheme.HeaderButton(transport.Name,KalCaption.Fit(name,Mathf.Max(0f,transport.Name.width-12f-chevronWidth),value=>nameStyle.CalcSize(new GUIContent(value)).x)+" ▴"))ToggleControllerMenu();
            GUI.enabled=enabled;
            // The saved value is re-read after the first restore, so the final restore returns the
            // original GUI.enabled. Every control from here to the length unit is disabled without
            // a controller, which the Change delegates rely on because they dereference it.
            enabled=GUI.enabled;
            GUI.enabled=enabled && controller!=null;
            bool active=controller!=null&&controller.controllerEnabled;
            if (PowerButton(transport.Power, active))
                Change(delegate { controller.ToggleControllerEnabled(!controller.controllerEnabled); });
            string priority=L10n.Text("우선순위")+" "+(controller==null?"—":controller.Priority.ToString()) + " ▴";
            if(DarkTheme.HeaderButton(transport.Priority,priority)) ToggleMenu(1,transport.Priority,5);
            string loop=L10n.Text("반복모드")+" · "+L10n.Text(LoopName())+" ▴";
            if(DarkTheme.HeaderButton(transport.Loop,loop)) ToggleMenu(2,transport.Loop,4);
            string direction=controller==null || controller.SequenceDirection==ModuleRoboticController.SequenceDirectionOptions.Forward?"순방향":"역방향";
            if(DarkTheme.HeaderButton(transport.Direction,L10n.Text(direction)+" ▴")) ToggleMenu(3,transport.Direction,2);
            if(TransportIcon(transport.First,0,L10n.Text("처음으로 이동"))) Change(delegate { controller.SetSequencePosition(0f); });
            bool playing=controller!=null && controller.SequenceIsPlaying;
            if(TransportIcon(transport.Play,playing?3:2,L10n.Text(playing?"멈춤":"재생"))) Change(delegate { if(controller.SequenceIsPlaying)controller.SequenceStop();else controller.SequencePlay(); });
            if(TransportIcon(transport.Last,1,L10n.Text("끝으로 이동"))) Change(delegate { controller.SetSequencePosition(controller.SequenceLength); });
            GUI.Label(transport.SpeedLabel,L10n.Text("재생 속도 (%)"),nameStyle);
            DrawSpeedSlider();
            GUI.Label(transport.SizeLabel,L10n.Text("편집기 크기"),nameStyle);
            // The editor width slider runs from 600 to 2000. A change must exceed 0.5 px before it
            // counts, so float jitter in an untouched slider does not trigger a resize.
            float editorWidth=GUI.HorizontalSlider(SliderVisualMath.Track(transport.SizeSlider),requestedEditorWidth,600f,2000f);
            if(Mathf.Abs(editorWidth-requestedEditorWidth)>0.5f)
            {
                requestedEditorWidth=editorWidth;SliderChange(()=>Resize(editorWidth));
            }
            if(DarkTheme.HeaderButton(transport.Editor,L10n.Text("편집기 열기"))) editorVisible=true;
            DrawRuler();DrawSequenceLength();
            GUI.Label(transport.LengthUnit,L10n.Text("초"),nameStyle);
            GUI.enabled=enabled;
            // The warning is drawn only when the panel extends below the ruler. Its width is
            // clamped to at least 1.
            if(!string.IsNullOrEmpty(warning)&&transport.Panel.height>transport.Ruler.yMax)GUI.Label(new Rect(12,transport.Ruler.yMax,Mathf.Max(1,transport.Panel.width-24f),20),L10n.Text(warning));
        }
    }
}
