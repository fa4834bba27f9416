/*
 * Undoes and redoes editor changes through reflection, calling EditorLogic's private RestoreState
 * with -1 or +1 and reading its undoLevel and ShipConstruction's static backups list. CanUndo and
 * CanRedo use the same gate as TryUndo and TryRedo. TryRestore first cancels pending ruler and
 * reference-slice work and clears GUI focus, then checks the gate again before invoking
 * RestoreState.
 */
using System;
using System.Collections;
using System.Reflection;
using UnityEngine;

namespace CraftSettings
{
	public static class EditorUndoRedo
	{
		const BindingFlags InstanceFlags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
		const BindingFlags StaticFlags = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
		static readonly MethodInfo Restore = typeof(EditorLogic).GetMethod("RestoreState", InstanceFlags, null, new Type[] { typeof(int) }, null);
		static readonly FieldInfo Level = typeof(EditorLogic).GetField("undoLevel", InstanceFlags);
		static readonly FieldInfo Backups = typeof(ShipConstruction).GetField("backups", StaticFlags);
		static readonly FieldInfo Fsm = typeof(EditorLogicBase).GetField("fsm", InstanceFlags);
		static readonly FieldInfo Offset = typeof(EditorLogic).GetField("gizmoOffset", InstanceFlags);
		static readonly FieldInfo Rotate = typeof(EditorLogic).GetField("gizmoRotate", InstanceFlags);
		/// <summary>
		/// Set only while RestoreState runs, so any gate check reached during the restore answers
		/// false.
		/// </summary>
		static bool restoring;

		public static bool CanUndo => CanRestore(-1);
		public static bool CanRedo => CanRestore(1);

		public static bool TryUndo()
		{
			return TryRestore(-1);
		}

		public static bool TryRedo()
		{
			return TryRestore(1);
		}

		static bool CanRestore(int direction)
		{
			try
			{
				EditorLogic logic = EditorLogic.fetch;
				if(restoring || !HighLogic.LoadedSceneIsEditor || logic == null || logic.ship == null || logic.ship.parts == null ||
					EditorFileActions.SaveAsPending || Restore == null || Level == null || Backups == null || Fsm == null || Fsm.GetValue(logic) == null)
				{
					return false;
				}
				Part selected = EditorLogic.SelectedPart;
				if(selected != null && !logic.ship.parts.Contains(selected))
				{
					return false;
				}
				EditorGizmos.GizmoOffset offset = Offset == null ? null : Offset.GetValue(logic) as EditorGizmos.GizmoOffset;
				EditorGizmos.GizmoRotate rotate = Rotate == null ? null : Rotate.GetValue(logic) as EditorGizmos.GizmoRotate;
				if(offset != null && offset.IsDragging || rotate != null && rotate.IsDragging)
				{
					return false;
				}
				IList states = Backups.GetValue(null) as IList;
				int level = (int)Level.GetValue(logic);
				// undoLevel is read as a 1-based position in backups, so with 5 states the valid
				// levels are 1 to 5.
				if(states == null || level < 1 || level > states.Count)
				{
					return false;
				}
				// For example, at level 3 with 5 states, undo reads states[1] and redo reads
				// states[3], while undo at level 1 fails.
				int target = level + direction;
				if(target < 1 || target > states.Count)
				{
					return false;
				}
				ConfigNode node = states[target - 1] as ConfigNode;
				// A backup with no PART nodes counts as nothing to restore.
				return node != null && node.GetNodes("PART").Length > 0;
			}
			catch(Exception)
			{
				return false;
			}
		}

		static bool TryRestore(int direction)
		{
			if(!CanRestore(direction))
			{
				return false;
			}
			EditorLogic logic = EditorLogic.fetch;
			try
			{
				RulerController rulers = UnityEngine.Object.FindObjectOfType<RulerController>();
				// If the ruler will not cancel its incomplete placement, the restore is abandoned.
				if(rulers != null && !rulers.CancelIncompletePlacement())
				{
					return false;
				}
				ReferenceSliceController reference = UnityEngine.Object.FindObjectOfType<ReferenceSliceController>();
				if(reference != null)
				{
					reference.CancelPendingForHistory();
				}
				if(Event.current != null)
				{
					GUI.FocusControl(null);
				}
				// The cancelling and focus steps above can change editor state, so the editor
				// instance and the gate are checked again.
				if(logic != EditorLogic.fetch || !CanRestore(direction))
				{
					return false;
				}
				int level = (int)Level.GetValue(logic);
				restoring = true;
				Restore.Invoke(logic, new object[] { direction });
				// Success means the level moved exactly one step in the requested direction.
				return (int)Level.GetValue(logic) == level + direction;
			}
			catch(Exception e)
			{
				// Reflection wraps errors from RestoreState in TargetInvocationException, and the
				// inner exception holds the real message.
				Exception ex = e is TargetInvocationException && e.InnerException != null ? e.InnerException : e;
				Debug.LogException(ex);
				Ui.Message(ex.Message, 6f, ScreenMessageStyle.UPPER_LEFT);
				return false;
			}
			finally
			{
				restoring = false;
			}
		}
	}
}
