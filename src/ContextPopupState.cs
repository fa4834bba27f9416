using System;

namespace CraftSettings {
    /// <summary>
    /// Open, pinned and commit state of a properties popup opened from a part. It holds no Unity
    /// state, so the frame and pointer facts come from the caller.
    /// </summary>
    public sealed class ContextPopupState {
        public bool Visible { get; private set; }
        public bool Pinned { get; private set; }
        public int OpenedFrame { get; private set; }

        /// <summary>
        /// A pinned popup stays on its target, so a context open elsewhere leaves it alone.
        /// </summary>
        public bool CanRetarget { get { return !Visible || !Pinned; } }

        public ContextPopupState() { OpenedFrame = -1; }

        /// <summary>
        /// Also called while already open (a reload or retarget); the pin is kept.
        /// </summary>
        public void Open(int frame) { Visible = true; OpenedFrame = frame; }

        /// <summary>
        /// The next open starts unpinned.
        /// </summary>
        public void Close() { Visible = false; Pinned = false; }

        public void TogglePinned() { Pinned = !Pinned; }

        /// <summary>
        /// After a commit: a dismissing commit closes an unpinned popup; a pinned one, or a commit
        /// that does not dismiss (Enter), stays open.
        /// </summary>
        public void Applied(bool applied, bool dismiss) {
            if (applied && dismiss && !Pinned) Visible = false;
        }

        /// <summary>
        /// Read once per Update while open. Nothing happens on the opening frame, whose click opened
        /// the popup. A left press outside asks for a commit even when pinned (the caller skips it
        /// when nothing is pending). A short right click outside asks for a dismiss, never when
        /// pinned.
        /// </summary>
        public ContextPopupRequest PointerRequest(int frame, bool pointerInside, bool leftDown, bool shortRightClick) {
            if (!Visible || frame <= OpenedFrame || pointerInside) return ContextPopupRequest.None;
            if (leftDown) return ContextPopupRequest.Commit;
            if (shortRightClick && !Pinned) return ContextPopupRequest.Dismiss;
            return ContextPopupRequest.None;
        }

        /// <summary>
        /// True when the focused control is one of the popup's fields, going by the name prefix.
        /// </summary>
        public static bool OwnsFocus(string focusedControl, string prefix) {
            return !string.IsNullOrEmpty(focusedControl) && !string.IsNullOrEmpty(prefix)
                && focusedControl.StartsWith(prefix, StringComparison.Ordinal);
        }
    }
}
