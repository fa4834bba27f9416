/*
 * Three small mouse trackers that EditorUiInput samples each frame. EditorUiPointerGesture
 * remembers a left or right press that began over a window until release and stays blocked through
 * the release frame. EditorContextPointerGesture remembers whether a right press began while a
 * tool was selecting. EditorShortRightClick marks the frame of a quick right click that barely
 * moved. Each tracker keys its state to frame numbers, so sampling several times in one frame
 * gives the same answer.
 */
using System;

namespace CraftSettings
{
    internal sealed class EditorUiPointerGesture
    {
        bool left, right;
        int releasedFrame = -1;

        public void Sample(bool inside, bool leftDown, bool leftHeld, bool rightDown, bool rightHeld, int frame)
        {
            if (inside && leftDown) left = true;
            if (inside && rightDown) right = true;
            // A press ends when its button is neither held nor newly down. With a press inside at
            // frame 10 and release at frame 20, Blocked is true from frame 10 through 20 and false
            // at 21.
            if (left && !leftHeld && !leftDown) { left = false; releasedFrame = frame; }
            if (right && !rightHeld && !rightDown) { right = false; releasedFrame = frame; }
        }

        public bool Blocked(int frame) { return left || right || releasedFrame == frame; }
        public void Reset() { left = right = false; releasedFrame = -1; }
    }

    internal sealed class EditorContextPointerGesture
    {
        bool owned;
        int pressedFrame = -1, releasedFrame = -1;
        public void Sample(bool rightDown, bool rightHeld, bool toolSelecting, int frame)
        {
            // The frame check keeps repeat samples in the press frame from resetting ownership.
            if (rightDown && pressedFrame != frame) { owned = toolSelecting; pressedFrame = frame; releasedFrame = -1; }
            // Ownership ends on release, and releasedFrame keeps Owns true for the rest of that
            // frame.
            if (owned && !rightDown && !rightHeld) { owned = false; releasedFrame = frame; }
        }
        public bool Owns(int frame) { return owned || releasedFrame == frame; }
        public void Reset() { owned = false; pressedFrame = releasedFrame = -1; }
    }

    internal sealed class EditorShortRightClick
    {
        bool pressed;
        int pressedFrame = -1, clickFrame = -1;
        float began, x, y, maxDistanceSquared;

        public void Sample(bool down, bool held, bool up, float now, float px, float py, int frame)
        {
            if (down && pressedFrame != frame)
            {
                pressed = true; pressedFrame = frame; began = now; x = px; y = py;
                maxDistanceSquared = 0f; clickFrame = -1;
            }
            if (!pressed) return;
            var dx = px - x;
            var dy = py - y;
            // The largest distance seen is kept, so moving away and back still fails the click
            // test.
            maxDistanceSquared = Math.Max(maxDistanceSquared, dx * dx + dy * dy);
            if (up)
            {
                // A click needs release within 0.25 seconds and movement within 6 pixels. For a
                // press at (100,100), release at (104,104) gives 32, which counts, while (105,105)
                // gives 50, which does not.
                if (now - began >= 0f && now - began <= 0.25f && maxDistanceSquared <= 36f) clickFrame = frame;
                pressed = false;
            }
            else if (!down && !held) pressed = false;
        }

        public bool Clicked(int frame) { return clickFrame == frame; }
        public void Reset() { pressed = false; pressedFrame = clickFrame = -1; }
    }
}
