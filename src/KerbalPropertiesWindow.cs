/*
 * Editor window that lists the current game's killed-in-action crew and lets the player revive
 * one, with KerbalRevival supplying both the list and the revival. Roster events and a 0.25 s
 * timer mark the list stale, and Update rebuilds it only while the window is shown. A click in
 * Draw only queues a revival. The next Update performs it, puts the outcome in the message line
 * and refreshes. Update and OnGUI also keep an editor soft lock set while the pointer is over the
 * window.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace CraftSettings
{
    public sealed class KerbalPropertiesWindow : MonoBehaviour
    {
        private const string LockId = "CraftHelper.KerbalProperties";

        /// <summary>
        /// Whether the player has the window open. Shown additionally requires the editor scene and
        /// the main addon's UI.
        /// </summary>
        private bool visible;
        /// <summary>
        /// Set by QueueRevive and consumed by the next Update, so KerbalRevival runs outside the
        /// GUI pass. While it is set, revive buttons are disabled and further clicks are ignored.
        /// </summary>
        private bool pendingRevive;
        private Rect window = new Rect(420f, 160f, 430f, 300f);
        private Vector2 rosterScroll;
        private List<ProtoCrewMember> dead = new List<ProtoCrewMember>();
        /// <summary>
        /// Texture per crew member, fallback icon included, so each lookup happens once. It is
        /// cleared when the current game changes.
        /// </summary>
        private readonly Dictionary<ProtoCrewMember, Texture> portraits = new Dictionary<ProtoCrewMember, Texture>();
        private string message = "";
        /// <summary>
        /// Game the dead list was built from. Comparing it with HighLogic.CurrentGame detects a
        /// game switch.
        /// </summary>
        private Game rosterGame;
        private Game pendingGame;
        private ProtoCrewMember pendingCrew;
        private bool refreshQueued = true;
        private float nextRefresh;

        private bool Shown
        {
            get
            {
                // Outside the editor the window is hidden but stays open, so it reappears on
                // returning to the editor.
                if (!visible || !HighLogic.LoadedSceneIsEditor)
                    return false;
                // With no CraftSettingsAddon on this GameObject the window shows on its own. With
                // one, it follows that addon's main UI visibility.
                var main = GetComponent<CraftSettingsAddon>();
                return main == null || main.MainUiVisible;
            }
        }

        public void Open()
        {
            visible = true;
            message = "";
            Refresh();
        }

        public bool PointerOverWindow()
        {
            // Input.mousePosition counts y from the screen bottom while GUI rects count from the
            // top, so y is flipped before the hit test.
            return Shown && window.Contains(new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y));
        }

        private void Start()
        {
            // Handlers only set refreshQueued, so bursts of events cause at most one rebuild per
            // frame in Update. OnDestroy removes them.
            GameEvents.onKerbalStatusChanged.Add(StatusChanged);
            GameEvents.onKerbalAdded.Add(RosterChanged);
            GameEvents.onKerbalRemoved.Add(RosterChanged);
            Refresh();
        }

        private void StatusChanged(ProtoCrewMember crew, ProtoCrewMember.RosterStatus from, ProtoCrewMember.RosterStatus to)
        {
            refreshQueued = true;
        }

        private void RosterChanged(ProtoCrewMember crew)
        {
            refreshQueued = true;
        }

        private void Refresh()
        {
            var current = HighLogic.CurrentGame;
            // The cached portraits, message and scroll position refer to the previous game's crew,
            // so a new game resets them.
            if (!ReferenceEquals(current, rosterGame))
            {
                portraits.Clear();
                message = "";
                rosterScroll = Vector2.zero;
            }
            rosterGame = current;
            // DeadCrew also rescopes KerbalRevival's revived-death records to this game.
            dead = KerbalRevival.DeadCrew(current);
            // Without events the list is still rebuilt every 0.25 s of unscaled time while shown.
            // This catches time-based changes such as a pending death's respawn time passing.
            nextRefresh = Time.unscaledTime + 0.25f;
            refreshQueued = false;
        }

        private void Update()
        {
            if (pendingRevive)
            {
                // Cleared before the call so a throwing revival is attempted once rather than on
                // every frame.
                pendingRevive = false;
                try
                {
                    // Revive re-validates the game and crew and writes a backup before changing
                    // anything. The backup path it returns is not used here.
                    KerbalRevival.Revive(pendingGame, pendingCrew);
                    message = "커벌이 부활했습니다.";
                }
                catch (Exception e)
                {
                    message = e.Message;
                    Debug.LogWarning("[CraftHelper] Kerbal revival: " + e);
                }
                finally
                {
                    pendingGame = null;
                    pendingCrew = null;
                    // Runs after success or failure, so a revived kerbal leaves the list in the
                    // same frame.
                    Refresh();
                }
            }
            if (Shown && (refreshQueued || !ReferenceEquals(rosterGame, HighLogic.CurrentGame) || Time.unscaledTime >= nextRefresh))
                Refresh();
            // The lock is recomputed every frame, so moving the pointer away or closing the window
            // releases it with no separate cleanup.
            if (PointerOverWindow())
                InputLockManager.SetControlLock(ControlTypes.EDITOR_SOFT_LOCK, LockId);
            else InputLockManager.RemoveControlLock(LockId);
        }

        private void OnGUI()
        {
            // Update does not check this flag, so any lock it set is dropped here whenever the
            // editor UI is hidden.
            if (EditorUiVisibility.Hidden)
            {
                InputLockManager.RemoveControlLock(LockId);
                return;
            }
            if (!Shown)
                return;
            // Keeps a 24 px margin on small screens, up to 430×300. For example, a 400 px wide
            // screen gives width 376, and x is then clamped to 0..24 so the window stays fully on
            // screen.
            window.width = Mathf.Min(430f, Mathf.Max(1f, Screen.width - 24f));
            window.height = Mathf.Min(300f, Mathf.Max(1f, Screen.height - 24f));
            window.x = Mathf.Clamp(window.x, 0f, Mathf.Max(0f, Screen.width - window.width));
            window.y = Mathf.Clamp(window.y, 0f, Mathf.Max(0f, Screen.height - window.height));
            // The returned rect carries any drag movement back into window.
            window = Ui.FixedWindow(GetInstanceID(), window, Draw, "커벌 속성");
        }

        private void Draw(int id)
        {
            DarkTheme.DrawWindowBody(window.width, window.height, false);
            if (Ui.CloseButton(window.width))
            {
                visible = false;
                InputLockManager.RemoveControlLock(LockId);
            }
            var title = new GUIStyle(GUI.skin.label) { fontSize = 13, wordWrap = false };
            title.normal.textColor = new Color(0.78f, 0.80f, 0.84f, 1f);
            var width = Mathf.Max(1f, window.width - 24f);
            GUI.Label(new Rect(12f, 44f, width, 22f), L10n.Text("KIA 커벌"), title);
            var name = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleLeft, wordWrap = false, clipping = TextClipping.Clip };
            // Space for the message is reserved only while one exists. At full size the list area
            // is 300 - 82 - 34 = 184 px tall with a message and 218 px without.
            var messageHeight = string.IsNullOrEmpty(message) ? 0f : 34f;
            GUILayout.BeginArea(new Rect(12f, 70f, width, Mathf.Max(1f, window.height - 82f - messageHeight)));
            rosterScroll = GUILayout.BeginScrollView(rosterScroll, false, false);
            if (dead.Count == 0)
                Ui.Label("KIA 커벌이 없습니다.");
            foreach (var crew in dead)
            {
                GUILayout.BeginHorizontal(DarkTheme.ListStyle, GUILayout.Height(46f));
                GUILayout.Space(4f);
                var portrait = GUILayoutUtility.GetRect(34f, 36f, GUILayout.Width(34f), GUILayout.Height(36f));
                // Portraits are looked up and drawn only on Repaint. Layout and input events need
                // just the reserved rect.
                if (Event.current.type == EventType.Repaint)
                {
                    var texture = Portrait(crew);
                    if (texture != null)
                        GUI.DrawTexture(portrait, texture, ScaleMode.ScaleToFit, true);
                }
                GUILayout.Label(new GUIContent(crew.displayName, crew.displayName), name,
                    GUILayout.MinWidth(28f), GUILayout.Height(36f), GUILayout.ExpandWidth(true));
                // Saved and restored so that disabling the button during a queued revival does not
                // affect later controls.
                var enabled = GUI.enabled;
                GUI.enabled = enabled && !pendingRevive;
                GUILayout.BeginVertical(GUILayout.Width(116f), GUILayout.Height(36f));
                GUILayout.Space(4f);
                if (Ui.Button("부활", GUILayout.Width(116f), GUILayout.Height(28f)))
                    QueueRevive(crew);
                GUILayout.EndVertical();
                GUI.enabled = enabled;
                GUILayout.Space(6f);
                GUILayout.EndHorizontal();
                GUILayout.Space(4f);
            }
            GUILayout.EndScrollView();
            GUILayout.EndArea();
            if (!string.IsNullOrEmpty(message))
                GUI.Label(new Rect(12f, window.height - messageHeight - 4f, width, messageHeight), L10n.Text(message), new GUIStyle(GUI.skin.label) { wordWrap = true });
            // The drag strip is the top 32 px, excluding the right 42 px where the close button
            // sits.
            GUI.DragWindow(new Rect(0f, 0f, window.width - 42f, 32f));
        }

        private void QueueRevive(ProtoCrewMember crew)
        {
            // Queues only a kerbal from the currently listed dead set, and only one revival at a
            // time.
            if (pendingRevive || crew == null || !dead.Contains(crew))
                return;
            // Binds the revival to the list's game, so Validate refuses it if the game changed
            // before Update runs.
            pendingGame = rosterGame;
            pendingCrew = crew;
            pendingRevive = true;
        }

        private Texture Portrait(ProtoCrewMember crew)
        {
            Texture texture;
            // Any cached entry, including the fallback icon, ends the lookup. Retries happen only
            // after a game change clears the cache.
            if (portraits.TryGetValue(crew, out texture))
                return texture;
            try
            {
                // Tries the crew sprite from GameDatabase first. Next it tries the suit icon path,
                // using an expansion's own loader for vintage or future suits when that expansion
                // is installed and AssetBase otherwise. On failures and exceptions it falls back
                // to the generic suit icon.
                var path = crew.SpritePath;
                if (!string.IsNullOrEmpty(path) && GameDatabase.Instance != null)
                    texture = GameDatabase.Instance.GetTexture(path, false);
                if (texture == null)
                {
                    var icon = crew.GetKerbalIconSuitPath();
                    if (!string.IsNullOrEmpty(icon))
                    {
                        if (icon.Contains("vintage") && Expansions.ExpansionsLoader.IsExpansionInstalled("MakingHistory"))
                            texture = Expansions.Missions.MissionsUtils.METexture(icon + ".tif");
                        else if (icon.Contains("future") && Expansions.ExpansionsLoader.IsExpansionInstalled("Serenity"))
                            texture = Expansions.Serenity.SerenityUtils.SerenityTexture(icon + ".tif");
                        else texture = AssetBase.GetTexture(icon);
                    }
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning("[CraftHelper] Kerbal portrait: " + e.Message);
            }
            if (texture == null)
                texture = AssetBase.GetTexture("kerbalicon_suit");
            portraits[crew] = texture;
            return texture;
        }

        private void OnDisable()
        {
            // Dropping a queued revival here means a disabled or destroyed window never revives a
            // kerbal afterwards.
            visible = false;
            pendingRevive = false;
            pendingGame = null;
            pendingCrew = null;
            InputLockManager.RemoveControlLock(LockId);
        }

        private void OnDestroy()
        {
            GameEvents.onKerbalStatusChanged.Remove(StatusChanged);
            GameEvents.onKerbalAdded.Remove(RosterChanged);
            GameEvents.onKerbalRemoved.Remove(RosterChanged);
            OnDisable();
        }
    }
}
