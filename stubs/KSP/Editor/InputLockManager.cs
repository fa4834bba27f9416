// Stand-in for the game's assembly (Assembly-CSharp): input locks (InputLockManager) and the control bit flags they lock (ControlTypes).
using System;
using System.Collections.Generic;

[Flags]
public enum ControlTypes : ulong {
    None = 0UL,
    CAMERACONTROLS = 1UL << 10,
    EDITOR_PAD_PICK_PLACE = 1UL << 29,
    EDITOR_PAD_PICK_COPY = 1UL << 30,
    EDITOR_GIZMO_TOOLS = 1UL << 31,
    EDITOR_ICON_HOVER = 1UL << 37,
    EDITOR_ICON_PICK = 1UL << 38,
    EDITOR_TAB_SWITCH = 1UL << 39,
    EDITOR_SYM_SNAP_UI = 1UL << 40,
    EDITOR_UNDO_REDO = 1UL << 41,
    EDITOR_LOAD = 1UL << 42,
    EDITOR_SAVE = 1UL << 43,
    EDITOR_ROOT_REFLOW = 1UL << 44,
    EDITOR_MODE_SWITCH = 1UL << 45,
    MISC_TOOLS = 1UL << 46,
    EDITOR_NEW = 1UL << 47,
    EDITOR_LAUNCH = 1UL << 48,
    EDITOR_EXIT = 1UL << 49,
    PAUSE = 1UL << 59,
    PAD_ALL = EDITOR_PAD_PICK_PLACE | EDITOR_PAD_PICK_COPY,
    EDITOR_UI = EDITOR_TAB_SWITCH | EDITOR_SYM_SNAP_UI | EDITOR_LOAD | EDITOR_SAVE | EDITOR_NEW | EDITOR_LAUNCH | EDITOR_EXIT | EDITOR_MODE_SWITCH,
    // 0x33E0E0000000: the editing controls a window over the editor holds.
    EDITOR_SOFT_LOCK = PAD_ALL | EDITOR_GIZMO_TOOLS | EDITOR_ICON_HOVER | EDITOR_ICON_PICK | EDITOR_TAB_SWITCH | EDITOR_SYM_SNAP_UI |
        EDITOR_UNDO_REDO | EDITOR_ROOT_REFLOW | EDITOR_MODE_SWITCH,
    EDITOR_ALL = EDITOR_SOFT_LOCK | EDITOR_UI | MISC_TOOLS | CAMERACONTROLS
}

public static class InputLockManager {
    // Named locks in the order they were set; the same id set again replaces its mask.
    public static Dictionary<string, ControlTypes> lockStack = new Dictionary<string, ControlTypes>();
    public static ulong lockMask { get; private set; }

    public static ControlTypes SetControlLock(ControlTypes locks, string lockID) {
        lockStack[lockID] = locks;
        Recalculate();
        return locks;
    }

    public static void RemoveControlLock(string lockID) {
        if (lockID != null && lockStack.Remove(lockID)) Recalculate();
    }

    // True when any of the given controls is held by a lock.
    public static bool IsLocked(ControlTypes controls) { return (lockMask & (ulong)controls) != 0UL; }

    // True when none of the given controls is held by a lock.
    public static bool IsUnlocked(ControlTypes controls) { return (lockMask & (ulong)controls) == 0UL; }

    private static void Recalculate() {
        ulong mask = 0UL;
        foreach (ControlTypes locks in lockStack.Values) mask |= (ulong)locks;
        lockMask = mask;
    }
}
