/*
 * Builds an ordered, duplicate-free list of controllers from parts with the root part first, and
 * keeps a selection by reference while it is still listed. Also computes a popup menu rectangle
 * that opens upward from an anchor and maps a pointer position to a menu row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace CraftSettings
{
	/// <summary>Deterministic root-first KAL controller roster. Duplicate instances and missing/null parts are dropped before UI use.</summary>
	public static class KalControllerRoster
	{
		public static List<TController> Capture<TPart, TController>(IEnumerable<TPart> source, TPart root, Func<TPart, IEnumerable<TController>> modules)
			where TPart : class where TController : class
		{
			// A null source yields an empty list, and null parts are dropped.
			List<TPart> parts = (source ?? Enumerable.Empty<TPart>()).Where(part => part != null).ToList();
			List<TController> result = new List<TController>();
			// RemoveAll removes every reference to the root, so repeated root entries end up as
			// one entry at the front. Other repeated parts stay, but their controllers are
			// deduplicated below.
			if (root != null && parts.Any(part => ReferenceEquals(part, root))) { parts.RemoveAll(part => ReferenceEquals(part, root)); parts.Insert(0, root); }
			foreach (TPart part in parts)
				foreach (TController item in modules(part) ?? Enumerable.Empty<TController>())
					if (item != null && !result.Any(existing => ReferenceEquals(existing, item))) result.Add(item);
			return result;
		}

		/// <summary>Preserves a live selection by reference, otherwise uses the root-first first item.</summary>
		public static T Resolve<T>(IList<T> available, T selected) where T : class
		{
			if (available == null || available.Count == 0) return null;
			// A selection survives only if the same instance is still listed.
			if (selected != null && available.Any(item => ReferenceEquals(item, selected))) return selected;
			return available[0];
		}
	}

	public static class KalControllerPickerGeometry
	{
		public const float RowHeight = 30f;

		/// <summary>The popup opens upward from the selector, is wide enough for the control labels, and never leaves game space.</summary>
		public static Rect Menu(Rect panel, Rect anchor, int count, float screenWidth, float screenHeight)
		{
			screenWidth = Mathf.Max(1f, screenWidth); screenHeight = Mathf.Max(1f, screenHeight);
			float width = Mathf.Min(Mathf.Max(220f, anchor.width), screenWidth);
			float bottom = Mathf.Clamp(panel.y + anchor.y, 0f, screenHeight);
			// The menu's bottom edge is the anchor's top in screen space; height is the smaller of
			// the space above and count × 30 + 8, with a count of 0 treated as 1. For example,
			// panel.y 400, anchor.y 50 and count 5 give height 158 at y 292.
			float height = Mathf.Min(Mathf.Max(1f, bottom), Mathf.Max(1f, count) * RowHeight + 8f);
			return new Rect(Mathf.Clamp(panel.x + anchor.x, 0f, Mathf.Max(0f, screenWidth - width)), Mathf.Max(0f, bottom - height), width, height);
		}

		public static int HoverIndex(Vector2 point, Rect menu, float scroll, int count)
		{
			if (count <= 0 || float.IsNaN(point.x) || float.IsInfinity(point.x) || float.IsNaN(point.y) || float.IsInfinity(point.y) || float.IsNaN(scroll) || float.IsInfinity(scroll)
				|| point.x < menu.x + 4f || point.x >= menu.xMax - 20f || point.y < menu.y + 4f || point.y >= menu.yMax - 4f) return -1;
			float rowTop = point.y - menu.y - 4f + Mathf.Max(0f, scroll);
			// The last 2 px of each 30 px row count as a gap. For example, an offset of 70 with
			// scroll 0 gives rowTop 66, remainder 6, row 2.
			if (rowTop % RowHeight >= 28f) return -1;
			int index = (int)Math.Floor(rowTop / RowHeight);
			return index >= 0 && index < count ? index : -1;
		}
	}
}
