/*
 * Tracks the craft open in the vessel editor and shows its current parts as a scrollable list of
 * cards. Editor events and a two-second poll mark the state dirty. Update then waits until the
 * user is not dragging or holding a part, and until two captures 0.2 s apart agree, before it
 * commits a snapshot to the roster and the baseline and change lists. A commit that changes
 * anything bumps version, so DrawHistory's EnsureLayout rebuilds row texts, heights and symmetry
 * spans only then. Hover over a card is recorded during Repaint, rechecked in LateUpdate, and
 * highlights the matching part after a short dwell.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using KSP.UI.Screens;
using UnityEngine;

namespace CraftSettings
{
	public sealed class CraftHistory : MonoBehaviour
	{
		/// <summary>
		/// Cap on kept change rows; Commit drops the oldest rows beyond it.
		/// </summary>
		private const int ChangeLimit = 2000;
		private const BindingFlags Fields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
		/// <summary>
		/// Private gizmo fields and their IsDragging properties are read by reflection; if a lookup
		/// yields null, Dragging treats that gizmo as not dragging.
		/// </summary>
		private static readonly FieldInfo OffsetField = typeof(EditorLogic).GetField("gizmoOffset", Fields);
		private static readonly FieldInfo RotateField = typeof(EditorLogic).GetField("gizmoRotate", Fields);
		private static readonly PropertyInfo OffsetDragging = typeof(EditorGizmos.GizmoOffset).GetProperty("IsDragging", Fields);
		private static readonly PropertyInfo RotateDragging = typeof(EditorGizmos.GizmoRotate).GetProperty("IsDragging", Fields);
		private readonly CraftHistoryRoster roster = new CraftHistoryRoster();
		/// <summary>
		/// Every part id seen since the session began; Update uses it to detect that a different
		/// craft replaced the current one.
		/// </summary>
		private readonly HashSet<string> knownIds = new HashSet<string>(StringComparer.Ordinal);
		private readonly List<Row> baseline = new List<Row>();
		private readonly List<Row> changes = new List<Row>();
		/// <summary>
		/// Keyed by part definition name; refilled by Capture and used to find thumbnails for each
		/// card.
		/// </summary>
		private readonly Dictionary<string, AvailablePart> definitions = new Dictionary<string, AvailablePart>(StringComparer.Ordinal);
		private readonly Dictionary<string, Part> previewSources = new Dictionary<string, Part>(StringComparer.Ordinal);
		private readonly CraftPartThumbnails thumbnails = new CraftPartThumbnails();
		private ShipConstruct owner;
		private CraftHistoryPart[] previous;
		private CraftHistoryPart[] candidate;
		private float observeAfter;
		private float nextPoll;
		/// <summary>
		/// Starts true so the first Update captures without waiting for the poll interval.
		/// </summary>
		private bool dirty = true;
		private long sequence;
		/// <summary>
		/// Bumped by BeginSession and by any commit that changes the parts; EnsureLayout rebuilds
		/// when layoutVersion differs, and -1 forces a rebuild.
		/// </summary>
		private int version;
		private int layoutVersion = -1;
		private bool reverse;
		/// <summary>
		/// A sort toggle waits here until the next Layout event, so Layout and Repaint of one frame
		/// see the same rows.
		/// </summary>
		private bool? pendingReverse;
		private float layoutWidth;
		private Row[] rows = new Row[0];
		private GroupSpan[] spans = new GroupSpan[0];
		/// <summary>
		/// Holds one entry even with no rows, so offsets[Length - 1] (total content height) is
		/// always valid.
		/// </summary>
		private float[] offsets = new float[] { 0 };
		private string layoutLanguage = "";
		private Vector2 currentScroll;
		private CraftSettingsAddon historyShell;
		private GUISkin historyStyleSkin;
		private string historyStyleLanguage;
		private GUIStyle historyMutedStyle;
		private GUIStyle historyTitleStyle;
		private GUIStyle historyResourceStyle;
		private GUIStyle historyNumberStyle;
		private GUIStyle historyHeadingStyle;
		private GUIStyle historySortStyle;
		private GUIStyle historyPlaceholderStyle;
		private GUIContent historyNormalSort;
		private GUIContent historyReverseSort;

		private void Start()
		{
			historyShell = GetComponent<CraftSettingsAddon>();
			GameEvents.onEditorPartPlaced.Add(Placed);
			GameEvents.onEditorPartDeleted.Add(Deleted);
			GameEvents.onEditorShipModified.Add(Modified);
			GameEvents.onEditorLoad.Add(Loaded);
			GameEvents.onEditorUndo.Add(Restored);
			GameEvents.onEditorRedo.Add(Restored);
			GameEvents.onEditorRestart.Add(Restarted);
			// Starts a session for whatever craft is already open, or with no ship if the editor
			// is not ready.
			BeginSession(EditorLogic.fetch == null ? null : EditorLogic.fetch.ship);
		}

		private void Placed(Part part) { MarkDirty(); }
		private void Deleted(Part part) { MarkDirty(); }
		/// <summary>
		/// Modify, undo and redo keep the session and only refresh the owner; load and restart
		/// start a new session.
		/// </summary>
		private void Modified(ShipConstruct ship) { owner = ship; MarkDirty(); }
		private void Loaded(ShipConstruct ship, CraftBrowserDialog.LoadType type) { BeginSession(ship); }
		private void Restored(ShipConstruct ship) { owner = ship; MarkDirty(); }
		private void Restarted() { BeginSession(EditorLogic.fetch == null ? null : EditorLogic.fetch.ship); }

		/// <summary>
		/// Drops hover state because captured Part references may be stale, and waits 0.25 s so the
		/// editor can finish the change before the first capture.
		/// </summary>
		private void MarkDirty()
		{
			ClearHistoryHover();
			dirty = true;
			candidate = null;
			observeAfter = Time.unscaledTime + 0.25f;
		}

		/// <summary>
		/// Resets all per-craft state, including ids, rows, definitions and thumbnails, then marks
		/// dirty so Update captures a fresh baseline.
		/// </summary>
		private void BeginSession(ShipConstruct ship)
		{
			owner = ship;
			previous = null;
			candidate = null;
			roster.Apply(null);
			knownIds.Clear();
			baseline.Clear();
			changes.Clear();
			definitions.Clear();
			previewSources.Clear();
			thumbnails.Dispose();
			sequence = 0;
			currentScroll = Vector2.zero;
			++version;
			MarkDirty();
		}

		private void Update()
		{
			EditorLogic editor = EditorLogic.fetch;
			// With no ship there is nothing to track, so pending thumbnail work is cancelled.
			if (editor == null || editor.ship == null) { thumbnails.CancelPending(); return; }
			if (!ReferenceEquals(owner, editor.ship)) { owner = editor.ship; MarkDirty(); }
			// Thumbnails are advanced only while the history UI is visible.
			if (historyShell != null && historyShell.HistoryUiVisible) thumbnails.Tick();
			else thumbnails.CancelPending();
			float now = Time.unscaledTime;
			// When clean, a poll every two seconds re-enters the settling path, which catches
			// changes that raised no editor event.
			if (!dirty) {
				if (now < nextPoll) return;
				dirty = true;
				candidate = null;
				observeAfter = now;
			}
			// Captures are deferred while the editor is busy, so half-finished drags are never
			// committed.
			if (now < observeAfter || Busy(editor)) return;
			CraftHistoryPart[] snapshot = Capture(editor.ship);
			// The first capture becomes a candidate; a second capture 0.2 s later must match it.
			// Any difference restarts the wait, so only a settled craft is committed.
			if (candidate == null) { candidate = snapshot; observeAfter = now + 0.2f; return; }
			CraftHistoryDifference[] settling = CraftHistoryComparison.Compare(candidate, snapshot);
			if (settling.Length > 0) { candidate = snapshot; observeAfter = now + 0.2f; return; }
			// If the settled snapshot has parts and none of its ids were ever seen, a different
			// craft was opened without a load event; the session restarts and recaptures so the
			// new craft becomes a baseline, not a flood of changes.
			if (snapshot.Length > 0 && knownIds.Count > 0 && !snapshot.Any(p => knownIds.Contains(p.id))) {
				BeginSession(editor.ship);
				snapshot = Capture(editor.ship);
			}
			Commit(snapshot);
			candidate = null;
			dirty = false;
			// Committing clears dirty, so the next check is the two-second poll unless an event
			// marks dirty sooner.
			nextPoll = now + 2f;
		}

		private static bool Busy(EditorLogic editor)
		{
			// Busy while the left mouse button is down, a part is held, or the offset or rotate
			// gizmo is dragging.
			return Input.GetMouseButton(0) || EditorLogic.SelectedPart != null || Dragging(OffsetField, OffsetDragging, editor) || Dragging(RotateField, RotateDragging, editor);
		}

		private static bool Dragging(FieldInfo field, PropertyInfo property, EditorLogic editor)
		{
			object gizmo = field == null ? null : field.GetValue(editor);
			return gizmo != null && property != null && (bool)property.GetValue(gizmo, null);
		}

		/// <summary>
		/// Builds an ordered snapshot of the ship's non-null parts with stable string ids, parent
		/// ids, world pose, resources and symmetry ids, and refills the preview and hover lookups.
		/// </summary>
		private CraftHistoryPart[] Capture(ShipConstruct ship)
		{
			Part root = EditorLogic.RootPart;
			// The root part sorts first; OrderBy is stable, so the other parts keep the ship's
			// order.
			Part[] parts = ship.parts.Where(p => p != null).OrderBy(p => p == root ? 0 : 1).ToArray();
			Dictionary<Part, string> ids = new Dictionary<Part, string>();
			HashSet<string> used = new HashSet<string>(StringComparer.Ordinal);
			foreach (Part part in parts) {
				// The id prefers persistentId in hex ("p"), then craftID ("c"), then the Unity
				// instance id ("i"); a part with persistentId 0x1A gets "p1A".
				string id = part.persistentId != 0 ? "p" + part.persistentId.ToString("X", CultureInfo.InvariantCulture) : part.craftID != 0 ? "c" + part.craftID.ToString("X", CultureInfo.InvariantCulture) : "i" + part.GetInstanceID();
				// A clash such as a second "p1A" becomes "p1A.<craftID>.<instanceID>" so every
				// part keeps a unique id.
				if (!used.Add(id)) { id += "." + part.craftID + "." + part.GetInstanceID(); used.Add(id); }
				ids.Add(part, id);
			}
			List<CraftHistoryPart> output = new List<CraftHistoryPart>(parts.Length);
			previewSources.Clear();
			historyPartSources.Clear();
			for (int i = 0; i < parts.Length; ++i) {
				Part part = parts[i];
				historyPartSources[ids[part]] = part;
				string parent;
				// A parent missing from this capture is stored as "", the same as a root.
				if (part.parent == null || !ids.TryGetValue(part.parent, out parent)) parent = "";
				Vector3 position = part.transform.position;
				Quaternion rotation = part.transform.rotation;
				CraftHistoryPose pose = new CraftHistoryPose(position.x, position.y, position.z, rotation.x, rotation.y, rotation.z, rotation.w);
				string name = part.partInfo == null ? part.name : part.partInfo.name;
				string title = part.partInfo == null ? part.name : part.partInfo.title;
				// definitions only grows during a session; previewSources keeps the first part
				// seen for each definition name.
				if (part.partInfo != null) definitions[name] = part.partInfo;
				if (!previewSources.ContainsKey(name)) previewSources.Add(name, part);
				IEnumerable<CraftHistoryResource> resources = part.Resources.Cast<PartResource>().Where(r => r != null).Select(r => new CraftHistoryResource(r.resourceName, r.amount, r.maxAmount));
				IEnumerable<string> symmetry = part.symmetryCounterparts.Where(other => other != null && ids.ContainsKey(other)).Select(other => ids[other]);
				// The order field is the 1-based position in the root-first list.
				output.Add(new CraftHistoryPart(ids[part], title, name, parent, i + 1, pose, resources, symmetry));
			}
			return output.ToArray();
		}

		private void Commit(CraftHistoryPart[] snapshot)
		{
			// The first commit records every part as a baseline row. Later commits append one row
			// per difference and stamp them all with the same time and increasing sequence
			// numbers.
			DateTime now = DateTime.Now;
			CraftHistoryDifference[] difference = previous == null ? new CraftHistoryDifference[0] : CraftHistoryComparison.Compare(previous, snapshot);
			// Structural means the layout must change: first commit, any difference, a changed
			// part count, or a name or definition that differs at the same index.
			bool structural = previous == null || difference.Length > 0 || previous.Length != snapshot.Length || previous.Where((p, i) => p.name != snapshot[i].name || p.definition != snapshot[i].definition).Any();
			if (previous == null) {
				foreach (CraftHistoryPart part in snapshot) baseline.Add(new Row { difference = new CraftHistoryDifference(CraftHistoryChange.Baseline, null, part), sequence = ++sequence, time = now });
			} else {
				foreach (CraftHistoryDifference item in difference) changes.Add(new Row { difference = item, sequence = ++sequence, time = now });
				// Trims from the front, so with 2003 rows the first 3 are removed.
				if (changes.Count > ChangeLimit) changes.RemoveRange(0, changes.Count - ChangeLimit);
			}
			roster.Apply(snapshot);
			foreach (CraftHistoryPart part in snapshot) knownIds.Add(part.id);
			previous = snapshot;
			if (structural) ++version;
		}

		/// <summary>
		/// Draws a heading with a sort toggle, then a virtualized scroll list where only cards
		/// overlapping the viewport are painted, and only on Repaint.
		/// </summary>
		public void DrawHistory(float availableWidth, float availableHeight)
		{
			if (Event.current.type == EventType.Layout && pendingReverse.HasValue) {
				reverse = pendingReverse.Value;
				pendingReverse = null;
				// Reversing forces a relayout, returns to the top and clears keyboard focus.
				layoutVersion = -1;
				currentScroll = Vector2.zero;
				GUI.FocusControl(null);
			}
			// Minimums keep the layout usable in a tiny window: 100 px wide, 90 px high, and a 50
			// px viewport after the 36 px heading.
			float width = Mathf.Max(100f, availableWidth);
			float height = Mathf.Max(90f, availableHeight);
			EnsureHistoryStyles();
			GUILayout.BeginHorizontal(GUILayout.Width(width - 4f), GUILayout.Height(28f));
			Ui.Label("현재 구성", historyHeadingStyle, GUILayout.ExpandWidth(true), GUILayout.Height(26f));
			if (GUILayout.Button(reverse ? historyReverseSort : historyNormalSort, historySortStyle, GUILayout.Width(26f), GUILayout.Height(26f))) pendingReverse = !reverse;
			GUILayout.EndHorizontal();
			float viewHeight = Mathf.Max(50f, height - 36f);
			Rect viewport = GUILayoutUtility.GetRect(width, viewHeight, GUILayout.Width(width), GUILayout.Height(viewHeight));
			BeginHistoryHover(viewport);
			// 17 px is left for the vertical scrollbar; card, text and resource widths below are
			// derived from the same width so drawn text matches measured heights.
			EnsureLayout(width - 17f, historyTitleStyle, historyResourceStyle);
			// An empty or missing craft shows a load prompt; parts present but not yet laid out
			// show a preparing message.
			if (rows.Length == 0) { GUI.Label(viewport, L10n.Text(owner == null || owner.parts.Count == 0 ? "기체를 불러오세요." : "기록 준비 중"), GUI.skin.label); return; }
			Vector2 position = currentScroll;
			// Clamps the scroll to content height minus viewport height, so shrinking content
			// never leaves the view past the end.
			position.y = Mathf.Clamp(position.y, 0f, Mathf.Max(0f, offsets[offsets.Length - 1] - viewport.height));
			position = GUI.BeginScrollView(viewport, position, new Rect(0f, 0f, width - 17f, offsets[offsets.Length - 1]), false, false);
			if (Event.current.type == EventType.Repaint) {
				DrawGroupBars(position.y, viewport.height);
				int first = FirstVisible(position.y);
				// Starts at the first row whose bottom is below the scroll top and stops once a
				// row begins below the viewport.
				for (int index = first; index < rows.Length && offsets[index] < position.y + viewport.height; ++index) {
					Row row = rows[index];
					CraftHistoryPart part = row.difference.Part;
					// Cards are inset 7 px and lose 2 px top and bottom, leaving a 4 px gap
					// between rows.
					Rect card = new Rect(7f, offsets[index] + 2f, width - 26f, offsets[index + 1] - offsets[index] - 4f);
					RecordHistoryHover(part.id, card);
					GUI.Box(card, GUIContent.none, DarkTheme.ListStyle);
					GUI.Label(new Rect(card.x + 1f, card.y + 8f, 22f, 24f), row.numberContent, historyNumberStyle);
					Rect thumbnail = new Rect(card.x + 28f, card.y + 7f, 30f, 30f);
					AvailablePart definition;
					definitions.TryGetValue(part.definition, out definition);
					Part source;
					previewSources.TryGetValue(part.definition, out source);
					Texture image = thumbnails.Get(part.definition, definition, source);
					if (image != null) GUI.DrawTexture(thumbnail, image, ScaleMode.ScaleToFit, true);
					else GUI.Box(thumbnail, "…", historyPlaceholderStyle);
					float textWidth = Mathf.Max(25f, card.width - 67f);
					GUI.Label(new Rect(card.x + 63f, card.y + 5f, textWidth, row.nameHeight), row.nameContent, historyTitleStyle);
					// Resources start below the thumbnail (39 px) or below a wrapped name,
					// whichever is lower.
					float resourceY = card.y + Mathf.Max(39f, row.nameHeight + 7f);
					float resourceWidth = card.width - 14f;
					GUI.Label(new Rect(card.x + 7f, resourceY, resourceWidth, Mathf.Max(12f, (card.yMax - resourceY) - 5f)), row.resourceContent, historyResourceStyle);
				}
			}
			GUI.EndScrollView();
			currentScroll = position;
		}

		private void EnsureHistoryStyles()
		{
			// Styles are rebuilt only when the active skin object or the language changes;
			// rebuilding forces a relayout because text heights depend on them.
			if (ReferenceEquals(historyStyleSkin, GUI.skin) && historyStyleLanguage == L10n.Language) return;
			historyStyleSkin = GUI.skin;
			historyStyleLanguage = L10n.Language;
			historyMutedStyle = new GUIStyle(GUI.skin.label) { fontSize = 10, wordWrap = true, padding = new RectOffset(), margin = new RectOffset() };
			historyMutedStyle.normal.textColor = new Color(0.69f, 0.72f, 0.77f, 1f);
			historyHeadingStyle = new GUIStyle(historyMutedStyle) { fontSize = 12, alignment = TextAnchor.MiddleLeft };
			historyTitleStyle = new GUIStyle(historyMutedStyle) { fontSize = 12 };
			historyTitleStyle.normal.textColor = GUI.skin.label.normal.textColor;
			historyResourceStyle = new GUIStyle(historyMutedStyle);
			historyNumberStyle = new GUIStyle(historyMutedStyle) { alignment = TextAnchor.UpperRight, wordWrap = false, fontSize = 9, clipping = TextClipping.Clip };
			historySortStyle = new GUIStyle(GUI.skin.button) { fontSize = 16, padding = new RectOffset(), margin = new RectOffset(2, 0, 0, 0), alignment = TextAnchor.MiddleCenter };
			historyPlaceholderStyle = new GUIStyle(GUI.skin.box) { alignment = TextAnchor.MiddleCenter, padding = new RectOffset() };
			historyNormalSort = new GUIContent("↑", L10n.Text("기본 정렬"));
			historyReverseSort = new GUIContent("↓", L10n.Text("반대 정렬"));
			layoutVersion = -1;
		}

		/// <summary>
		/// Rebuilds rows from the roster when the version, the width (0.5 px tolerance) or the
		/// language changed, caching texts and cumulative row offsets.
		/// </summary>
		private void EnsureLayout(float width, GUIStyle title, GUIStyle resourceStyle)
		{
			if (layoutVersion == version && Mathf.Abs(layoutWidth - width) < 0.5f && layoutLanguage == L10n.Language) return;
			CraftHistoryPart[] grouped = CraftHistoryGrouping.GroupedParts(roster.Parts);
			// Each part's rank is its 1-based position in the grouped order, so the number on a
			// card stays the same when the list is reversed.
			Dictionary<string, int> ranks = grouped.Select((part, index) => new { part.id, rank = index + 1 }).ToDictionary(p => p.id, p => p.rank, StringComparer.Ordinal);
			CraftHistoryPart[] ordered = CraftHistoryGrouping.OrderedParts(grouped, reverse);
			rows = ordered.Select(p => new Row { difference = new CraftHistoryDifference(CraftHistoryChange.Baseline, null, p), sequence = ranks[p.id] }).ToArray();
			spans = BuildSpans(ordered);
			offsets = new float[rows.Length + 1];
			foreach (var item in rows.Select((row, index) => new { row, index })) {
				CraftHistoryPart part = item.row.difference.Part;
				item.row.nameContent = new GUIContent(part.name);
				item.row.resourceContent = new GUIContent(Resources(part));
				item.row.numberContent = new GUIContent(item.row.sequence.ToString(CultureInfo.InvariantCulture));
				float nameHeight = title.CalcHeight(item.row.nameContent, Mathf.Max(25f, width - 76f));
				item.row.nameHeight = nameHeight;
				float resourceHeight = resourceStyle.CalcHeight(item.row.resourceContent, width - 23f);
				// Row height is max(62, max(39, nameHeight + 7) + resourceHeight + 10); a name of
				// 15 px and resources of 28 px give 39 + 28 + 10 = 77.
				offsets[item.index + 1] = offsets[item.index] + Mathf.Max(62f, Mathf.Max(39f, nameHeight + 7f) + resourceHeight + 10f);
			}
			layoutVersion = version;
			layoutWidth = width;
			layoutLanguage = L10n.Language;
		}

		/// <summary>
		/// Joins parts linked by symmetry into groups with union-find and returns, for each group
		/// of two or more, the first and last row index it covers in display order.
		/// </summary>
		private static GroupSpan[] BuildSpans(CraftHistoryPart[] parts)
		{
			Dictionary<string, int> indices = parts.Select((p, i) => new { p.id, index = i }).ToDictionary(o => o.id, o => o.index, StringComparer.Ordinal);
			Dictionary<string, string> parents = parts.ToDictionary(p => p.id, p => p.id, StringComparer.Ordinal);
			Func<string, string> find = null;
			// find follows parent links to the group root and rewrites each visited entry to point
			// at that root.
			find = id => parents[id] == id ? id : parents[id] = find(parents[id]);
			// Links to parts outside this list are ignored.
			foreach (CraftHistoryPart part in parts) foreach (string other in part.symmetry) if (parents.ContainsKey(other)) { string a = find(part.id), b = find(other); if (a != b) parents[b] = a; }
			// A span covers everything from the lowest to the highest member index, so members at
			// 2, 3 and 5 give a span from 2 to 5 that also covers row 4.
			return parts.GroupBy(p => find(p.id)).Where(g => g.Count() > 1).Select(g => new GroupSpan { first = g.Min(p => indices[p.id]), last = g.Max(p => indices[p.id]) }).ToArray();
		}

		private void DrawGroupBars(float top, float height)
		{
			if (Event.current.type != EventType.Repaint) return;
			Color old = GUI.color;
			GUI.color = new Color(0.49f, 0.65f, 0.82f, 1f);
			foreach (GroupSpan span in spans) {
				// Each bar runs from 12 px below the first row's top to 12 px above the last row's
				// bottom; spans fully outside the visible range are skipped.
				float start = offsets[span.first] + 12f, end = offsets[span.last + 1] - 12f;
				if (end < top || start > top + height) continue;
				GUI.DrawTexture(new Rect(2f, start, 2f, Mathf.Max(2f, end - start)), Texture2D.whiteTexture);
				// Short horizontal caps mark both ends of the vertical line.
				GUI.DrawTexture(new Rect(2f, start, 4f, 2f), Texture2D.whiteTexture);
				GUI.DrawTexture(new Rect(2f, end - 2f, 4f, 2f), Texture2D.whiteTexture);
			}
			GUI.color = old;
		}

		/// <summary>
		/// Binary search for the first row whose bottom offset is below position. With offsets [0,
		/// 62, 140, 210] and position 100 it returns 1, the row spanning 62 to 140.
		/// </summary>
		private int FirstVisible(float position)
		{
			int low = 0, high = rows.Length;
			while (low < high) { int mid = (low + high) / 2; if (offsets[mid + 1] <= position) low = mid + 1; else high = mid; }
			return low;
		}

		private static string Resources(CraftHistoryPart part)
		{
			if (part.resources.Length == 0) return L10n.Text("자원 없음");
			// One line per resource, "name: amount / capacity", in the current culture with up to
			// eight significant digits.
			return string.Join("\n", part.resources.Select(r => r.name + ": " + r.amount.ToString("G8", CultureInfo.CurrentCulture) + " / " + r.capacity.ToString("G8", CultureInfo.CurrentCulture)).ToArray());
		}

		/// <summary>
		/// Baseline rows get a fixed label. Other rows get the commit time followed by every change
		/// flag set in the bit mask, joined with " · ".
		/// </summary>
		private static string Description(Row row)
		{
			CraftHistoryChange change = row.difference.change;
			if (change == CraftHistoryChange.Baseline) return L10n.Text("불러온 순서");
			List<string> values = new List<string>();
			if ((change & CraftHistoryChange.Added) != 0) values.Add(L10n.Text("추가"));
			if ((change & CraftHistoryChange.Removed) != 0) values.Add(L10n.Text("제거"));
			if ((change & CraftHistoryChange.Parent) != 0) values.Add(L10n.Text("연결 변경"));
			if ((change & CraftHistoryChange.Position) != 0) values.Add(L10n.Text("이동"));
			if ((change & CraftHistoryChange.Rotation) != 0) values.Add(L10n.Text("회전"));
			if ((change & CraftHistoryChange.Order) != 0) values.Add(L10n.Text("순서 변경"));
			if ((change & CraftHistoryChange.Resources) != 0) values.Add(L10n.Text("자원 변경"));
			if ((change & CraftHistoryChange.Symmetry) != 0) values.Add(L10n.Text("대칭 변경"));
			return row.time.ToString("HH:mm:ss") + " · " + string.Join(" · ", values.ToArray());
		}

		/// <summary>
		/// Removes exactly the handlers Start added, then disposes thumbnails.
		/// </summary>
		private void OnDestroy()
		{
			ClearHistoryHover();
			GameEvents.onEditorPartPlaced.Remove(Placed);
			GameEvents.onEditorPartDeleted.Remove(Deleted);
			GameEvents.onEditorShipModified.Remove(Modified);
			GameEvents.onEditorLoad.Remove(Loaded);
			GameEvents.onEditorUndo.Remove(Restored);
			GameEvents.onEditorRedo.Remove(Restored);
			GameEvents.onEditorRestart.Remove(Restarted);
			thumbnails.Dispose();
		}

		/// <summary>
		/// Maps part ids from the latest capture to live parts for hover; cleared by MarkDirty so a
		/// changed craft is not highlighted through old references.
		/// </summary>
		private readonly Dictionary<string, Part> historyPartSources = new Dictionary<string, Part>(StringComparer.Ordinal);
		private string historyHoverId;
		private Part historyHoverPart;
		private ShipConstruct historyHoverShip;
		/// <summary>
		/// -2 never falls within one frame of the current frame, so LateUpdate ignores hover until
		/// a Repaint records it.
		/// </summary>
		private int historyHoverFrame = -2;
		private Rect historyHoverCard;
		private Rect historyHoverViewport;
		private Part historyStablePart;
		private string historyStableId;
		private float historyStableSince;

		private void ClearHistoryHover()
		{
			historyPartSources.Clear();
			historyHoverId = null;
			historyHoverPart = null;
			historyHoverShip = null;
			historyHoverFrame = -2;
			ResetHistoryHoverDwell();
		}

		private void ResetHistoryHoverDwell()
		{
			historyStablePart = null;
			historyStableId = null;
			historyStableSince = 0f;
		}

		/// <summary>
		/// Converts a GUI rect to screen space via both corners and normalizes with Min and Abs, so
		/// the result stays valid however the GUI matrix maps the axes.
		/// </summary>
		private static Rect HistoryScreenRect(Rect local)
		{
			Vector2 topLeft = GUIUtility.GUIToScreenPoint(new Vector2(local.x, local.y));
			Vector2 bottomRight = GUIUtility.GUIToScreenPoint(new Vector2(local.xMax, local.yMax));
			return new Rect(Mathf.Min(topLeft.x, bottomRight.x), Mathf.Min(topLeft.y, bottomRight.y), Mathf.Abs(bottomRight.x - topLeft.x), Mathf.Abs(bottomRight.y - topLeft.y));
		}

		/// <summary>
		/// Each Repaint clears the previous hover and stamps the frame, ship and screen viewport;
		/// RecordHistoryHover then fills in the card under the mouse.
		/// </summary>
		private void BeginHistoryHover(Rect viewport)
		{
			if (Event.current.type != EventType.Repaint) return;
			historyHoverId = null;
			historyHoverPart = null;
			historyHoverShip = owner;
			historyHoverFrame = Time.frameCount;
			historyHoverViewport = HistoryScreenRect(viewport);
		}

		private void RecordHistoryHover(string id, Rect card)
		{
			if (Event.current.type != EventType.Repaint || !card.Contains(Event.current.mousePosition)) return;
			Part part;
			if (!historyPartSources.TryGetValue(id, out part) || part == null) return;
			// Input.mousePosition has its origin at the bottom left, so y is flipped to match the
			// top-left GUI screen space.
			Vector2 mouse = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y);
			Rect screenCard = HistoryScreenRect(card);
			// The mouse must also be inside the viewport, so a card scrolled partly out of view is
			// not hovered through its clipped area.
			if (!historyHoverViewport.Contains(mouse) || !screenCard.Contains(mouse)) return;
			historyHoverId = id;
			historyHoverPart = part;
			historyHoverCard = screenCard;
		}

		/// <summary>
		/// Highlights the hovered part only while the UI is visible, the ship is unchanged, hover
		/// was recorded this or the previous frame, the id still maps to the same part, and the
		/// mouse is still over the card.
		/// </summary>
		private void LateUpdate()
		{
			CraftSettingsAddon shell = GetComponent<CraftSettingsAddon>();
			EditorLogic editor = EditorLogic.fetch;
			if (shell == null || !shell.HistoryUiVisible || editor == null || editor.ship == null || historyHoverPart == null || !ReferenceEquals(historyHoverShip, editor.ship) || historyHoverFrame < Time.frameCount - 1) { ResetHistoryHoverDwell(); return; }
			Part current;
			if (historyHoverId == null || !historyPartSources.TryGetValue(historyHoverId, out current) || current != historyHoverPart) { ResetHistoryHoverDwell(); return; }
			Vector2 mouse = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y);
			if (!historyHoverViewport.Contains(mouse) || !historyHoverCard.Contains(mouse)) { ResetHistoryHoverDwell(); return; }
			// A new target starts the dwell timer and waits a frame; the same target must hold for
			// 0.08 s before it is highlighted, and it is highlighted again on each later frame.
			if (historyStablePart != current || historyStableId != historyHoverId) {
				historyStablePart = current;
				historyStableId = historyHoverId;
				historyStableSince = Time.unscaledTime;
				return;
			}
			if (Time.unscaledTime - historyStableSince < 0.08f) return;
			if (current.highlighter != null) current.highlighter.On();
		}

		private sealed class Row
		{
			public CraftHistoryDifference difference;
			/// <summary>
			/// In displayed rows this holds the rank from EnsureLayout; in committed rows it holds
			/// the commit counter.
			/// </summary>
			public long sequence;
			public DateTime time;
			public GUIContent nameContent;
			public GUIContent resourceContent;
			public GUIContent numberContent;
			public float nameHeight;
		}

		private sealed class GroupSpan
		{
			/// <summary>
			/// Inclusive row indices into rows and offsets, in display order.
			/// </summary>
			public int first;
			public int last;
		}
	}
}
