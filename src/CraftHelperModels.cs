/*
 * Shared enums and plain structs for the helper: a bit-flag set of craft history change kinds,
 * small option enums, and groups of Unity Rects that let several named rectangles travel as one
 * value.
 */
using System;
using UnityEngine;

namespace CraftSettings {
	/// <summary>
	/// Each member after None is its own power of two, so changes combine with | and are tested
	/// with &amp;; for example Added | Position is 18. A new member needs the next unused power,
	/// 512.
	/// </summary>
	[Flags]
	public enum CraftHistoryChange {
		None = 0,
		Baseline = 1,
		Added = 2,
		Removed = 4,
		Parent = 8,
		Position = 16,
		Rotation = 32,
		Order = 64,
		Resources = 128,
		Symmetry = 256
	}

	public enum PartOrigin { Unknown = 0, Stock = 1, Dlc = 2, Mod = 3 }
	public enum ContextPopupRequest { None = 0, Commit = 1, Dismiss = 2 }
	public enum OrthographicBackground { Blueprint = 0, Dark = 1, White = 2 }
	/// <summary>
	/// Unlike the enums above it, EditorFolder has no explicit values, so each member's number
	/// follows declaration order and inserting one shifts those after it.
	/// </summary>
	public enum EditorFolder { Game, SPH, VAB, GameData, Flags }
	public struct EditorDockRects { public Rect Header, Secondary, Sidebar, Measurements; }
	public struct EditorSecondaryRects { public Rect Viewport, Slice, Undo, Redo, HideUi, AutoMeasure, MoveLimit; }
	public struct KalTransportRects {
		public Rect Panel, Name, Power, Priority, Loop, Direction, First, Play, Last, SpeedLabel, Speed, SpeedValue, SizeLabel, SizeSlider, Editor, Ruler, Length, LengthUnit;
	}
	public struct KalKeyEditorRects { public Rect Controller, Sidebar, Content, Tools, Graph, Keys, Warning; }
	public struct KalPlayheadRects { public Rect Badge, Text, Pointer, Stem; public float TipX; }
	public struct MeasurementPropertyRects { public Rect AddLabel, Add, ColorLabel, Color, Palette, Size, Shape, MajorLabel, Major, MajorUnit, MinorLabel, Minor, MinorUnit, CircumferenceLabel, Circumference, HeightLabel, HeightValue, Message; public float Width,BodyHeight,WindowHeight; }
	public struct ReferencePropertyRects {
		public Rect File, Dimensions, SliceUndo, SliceRedo, SliceRestore, SizeCard, OpacityCard, WidthLabel, Width, WidthUnit, LengthLabel, LengthValue, LengthUnit, HeightLabel, HeightValue, HeightUnit, Apply, DialLabel, Shrink, Dial, Grow, Texture, OpacityLabel, Opacity, OpacityValue, OpacityUnit, Message;
		public float Height;
	}
}
