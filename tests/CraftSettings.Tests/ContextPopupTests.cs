/*
 * Tests ContextPopupState, which turns pointer input into Commit, Dismiss or None requests and
 * tracks whether a popup is visible and pinned, and tests ContextPopupUi's Enter-key confirmation.
 * Each test opens a fresh popup on a chosen frame through OpenedAt. It then feeds PointerRequest
 * calls, each taking a frame number and three flags, and Applied calls, each taking two flags.
 * Afterwards it checks Visible, Pinned and CanRetarget. The class is in the "Engine" xUnit
 * collection, so it does not run in parallel with other classes in that collection while it
 * changes Event.current and GUIUtility.keyboardControl.
 */
using CraftSettings;
using UnityEngine;
using Xunit;

[Collection("Engine")]
public class ContextPopupTests
{
    /// <summary>
    /// Opens the popup before pinning it. Close clears the pin, so TogglePinned here leaves Pinned
    /// set only when asked for.
    /// </summary>
    static ContextPopupState OpenedAt(int frame, bool pinned = false)
    {
        var popup = new ContextPopupState();
        popup.Open(frame);
        if (pinned) popup.TogglePinned();
        return popup;
    }

    [Fact]
    public void TheOpeningFrameNeverCommitsOrDismisses()
    {
        var popup = OpenedAt(10);
        // A request on the opening frame, or on an earlier frame such as 9, returns None whatever
        // the flags are. The same press with the third flag set on frame 11 returns Commit.
        Assert.Equal(ContextPopupRequest.None, popup.PointerRequest(10, false, true, false));
        Assert.Equal(ContextPopupRequest.None, popup.PointerRequest(10, false, false, true));
        Assert.Equal(ContextPopupRequest.None, popup.PointerRequest(9, false, true, true));
        Assert.Equal(ContextPopupRequest.Commit, popup.PointerRequest(11, false, true, false));
    }

    [Fact]
    public void APinnedPopupIsNeverDismissedAndStaysOpenAfterACommit()
    {
        var popup = OpenedAt(1, pinned: true);
        // The fourth flag alone gives Dismiss on an unpinned popup, but on a pinned one it gives
        // None.
        Assert.Equal(ContextPopupRequest.None, popup.PointerRequest(5, false, false, true));
        // Applying a commit with both flags true leaves a pinned popup visible and stops
        // retargeting. Calling Open again keeps the pin.
        popup.Applied(true, true);
        Assert.True(popup.Visible);
        Assert.False(popup.CanRetarget);
        popup.Open(6);
        Assert.True(popup.Pinned);
    }

    [Fact]
    public void ALeftPressOutsideAsksForACommitEvenWhenPinned()
    {
        var popup = OpenedAt(1);
        Assert.Equal(ContextPopupRequest.Commit, popup.PointerRequest(2, false, true, true));
        // Setting the second flag suppresses the request even when the third flag is set.
        Assert.Equal(ContextPopupRequest.None, popup.PointerRequest(2, true, true, false));
        popup.TogglePinned();
        Assert.Equal(ContextPopupRequest.Commit, popup.PointerRequest(2, false, true, false));
        // Once the popup is closed, the same press that committed before now returns None.
        popup.Close();
        Assert.Equal(ContextPopupRequest.None, popup.PointerRequest(3, false, true, false));
    }

    [Fact]
    public void AShortRightClickOutsideAsksForADismiss()
    {
        var popup = OpenedAt(1);
        Assert.Equal(ContextPopupRequest.Dismiss, popup.PointerRequest(2, false, false, true));
        Assert.Equal(ContextPopupRequest.None, popup.PointerRequest(2, true, false, true));
        Assert.Equal(ContextPopupRequest.None, popup.PointerRequest(2, false, false, false));
    }

    [Fact]
    public void AnUnpinnedPopupClosesOnlyAfterAnAppliedDismissingCommit()
    {
        var popup = OpenedAt(1);
        // The popup hides only when both Applied flags are true. Either flag alone leaves it
        // visible.
        popup.Applied(false, true);
        Assert.True(popup.Visible);
        popup.Applied(true, false);
        Assert.True(popup.Visible);
        popup.Applied(true, true);
        Assert.False(popup.Visible);
    }

    [Fact]
    public void ClosingDropsThePinSoTheNextOpenCanRetarget()
    {
        var popup = OpenedAt(1, pinned: true);
        popup.Close();
        Assert.False(popup.Pinned);
        Assert.True(popup.CanRetarget);
        popup.Open(2);
        Assert.True(popup.CanRetarget);
    }

    [Fact]
    public void FocusBelongsToThePopupOnlyByAnOrdinalNamePrefix()
    {
        // The match is a case-sensitive prefix test. A null or empty name, or an empty prefix,
        // never counts as owned.
        Assert.True(ContextPopupState.OwnsFocus("CraftHelper.ReferenceProperty.width", "CraftHelper.ReferenceProperty."));
        Assert.False(ContextPopupState.OwnsFocus("craftHelper.ReferenceProperty.width", "CraftHelper.ReferenceProperty."));
        Assert.False(ContextPopupState.OwnsFocus("Other.width", "CraftHelper.ReferenceProperty."));
        Assert.False(ContextPopupState.OwnsFocus("", "CraftHelper."));
        Assert.False(ContextPopupState.OwnsFocus(null, "CraftHelper."));
        Assert.False(ContextPopupState.OwnsFocus("CraftHelper.width", ""));
    }

    [Fact]
    public void EnterConfirmsWhenAPopupFieldHasFocusOrTheKeyboardIsHeldOverThePopup()
    {
        try
        {
            // The TextField is drawn during a Layout event so that the named control exists before
            // FocusControl moves focus to it.
            Event.current = new Event { type = EventType.Layout };
            GUI.SetNextControlName("Popup.width");
            GUI.TextField(new Rect(0f, 0f, 50f, 20f), "2");
            GUI.FocusControl("Popup.width");
            Event.current = new Event { type = EventType.KeyDown, keyCode = KeyCode.Return };
            // With focus in a field named under the prefix, Return confirms even when the second
            // argument is false. A prefix that does not match the focused name refuses even when
            // the second argument is true.
            Assert.True(ContextPopupUi.ConfirmRequested("Popup.", false));
            Assert.False(ContextPopupUi.ConfirmRequested("Other.", true));
            Event.current = new Event { type = EventType.KeyDown, keyCode = KeyCode.Escape };
            Assert.False(ContextPopupUi.ConfirmRequested("Popup.", true));

            GUI.FocusControl(null);
            Event.current = new Event { type = EventType.KeyDown, keyCode = KeyCode.KeypadEnter };
            Assert.False(ContextPopupUi.ConfirmRequested("Popup.", true));
            // With no named focus but a nonzero keyboardControl, KeypadEnter confirms only when
            // the second argument is true. With keyboardControl at 0 it does not confirm at all.
            GUIUtility.keyboardControl = 12345;
            Assert.True(ContextPopupUi.ConfirmRequested("Popup.", true));
            Assert.False(ContextPopupUi.ConfirmRequested("Popup.", false));
        }
        finally
        {
            // Clears keyboard focus and ends the GUI frame, so later tests in the collection start
            // without a focused control.
            GUIUtility.keyboardControl = 0;
            GUIHost.EndFrame();
        }
    }
}
