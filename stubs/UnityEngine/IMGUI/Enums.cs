// Stand-in for Unity's engine (UnityEngine): the IMGUI enums (event types, modifiers, focus, text layout, scaling).
using System;

namespace UnityEngine
{
    /// <summary>
    /// Unity's EventType also has MouseEnterWindow and MouseLeaveWindow, which this stub leaves
    /// out.
    /// </summary>
    public enum EventType {
        MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6,
        Repaint = 7, Layout = 8, DragUpdated = 9, DragPerform = 10, Ignore = 11, Used = 12,
        ValidateCommand = 13, ExecuteCommand = 14, DragExited = 15, ContextClick = 16
    }

    [Flags]
    public enum EventModifiers {
        None = 0, Shift = 1, Control = 2, Alt = 4, Command = 8, Numeric = 16, CapsLock = 32, FunctionKey = 64
    }

    public enum FocusType { Keyboard = 1, Passive = 2 }

    public enum FontStyle { Normal = 0, Bold = 1, Italic = 2, BoldAndItalic = 3 }

    public enum TextAnchor {
        UpperLeft = 0, UpperCenter = 1, UpperRight = 2, MiddleLeft = 3, MiddleCenter = 4, MiddleRight = 5,
        LowerLeft = 6, LowerCenter = 7, LowerRight = 8
    }

    public enum TextClipping { Overflow = 0, Clip = 1 }

    public enum ScaleMode { StretchToFill = 0, ScaleAndCrop = 1, ScaleToFit = 2 }
}
