/*
 * Scripts editor viewport behaviour through GameRun and checks what the editor, screen and other
 * commands print. It covers tool shortcuts and their rebinding, settings files, the axis widget
 * camera, the no-shadows viewport, hidden UI, clicks over plugin windows, pin popups, gizmo
 * readouts, the part window, tooltips and history thumbnails. Its After differs from the toolbar
 * tests: it cuts on the exact line "> command\n", so a command matches only whole ("screen" never
 * matches "screen all"). The chosen chunk is then cut at the next prompt.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

public class ViewportJobTests
{
    // What the n-th run of a command printed (1 = the first), up to the next command.
    static string After(string output, string command, int n = 1)
    {
        // parts[0] is everything printed before the first run of the command, so parts[n] begins
        // the n-th run's output. An n past the run count throws, which fails the test.
        string[] parts = output.Split(new[] { "> " + command + "\n" }, StringSplitOptions.None);
        string part = parts[n];
        // When no later prompt follows, the command was the last one and its chunk runs to the end
        // of the output.
        int next = part.IndexOf("\n> ", StringComparison.Ordinal);
        return next < 0 ? part : part.Substring(0, next);
    }

    [Fact]
    public void TheToolShortcutsSwitchTheEditorTool()
    {
        using (var game = new GameRun())
        {
            // The default keys g, t, v and y pick Move, Rotate, Place and Root, each checked by
            // the editor dump that follows it.
            string output = game.Run("Sample", "key g", "editor", "key t", "editor", "key v", "editor", "key y", "editor");
            Assert.Contains("tool Move", After(output, "editor", 1));
            Assert.Contains("tool Rotate", After(output, "editor", 2));
            Assert.Contains("tool Place", After(output, "editor", 3));
            Assert.Contains("tool Root", After(output, "editor", 4));
        }
    }

    [Fact]
    public void ARebindRefusesATakenKeyAndWAndIsKeptAfterARestart()
    {
        using (var game = new GameRun())
        {
            // In Settings, G is the Move binding. t is refused as taken by another tool, w is
            // refused as a stock editor key, then k is accepted and Apply writes it.
            string output = game.Run("Sample", "click Settings", "click G", "key t", "screen", "key w", "screen", "key k", "click Apply");
            Assert.Contains("Another tool already uses this shortcut.", After(output, "screen", 1));
            Assert.Contains("Choose a letter key that the stock editor does not use.", After(output, "screen", 2));
            // The binding must be saved to shortcuts.cfg under the plugin's PluginData folder.
            Assert.Contains("move = K", File.ReadAllText(Path.Combine(game.Root, "GameData", "CraftHelper", "PluginData", "shortcuts.cfg")));
            // A new run on the same root rereads the file. After v selects Place, g no longer
            // switches tools and k now selects Move.
            output = game.Run("Sample", "key v", "key g", "editor", "key k", "editor");
            Assert.Contains("tool Place", After(output, "editor", 1));
            Assert.Contains("tool Move", After(output, "editor", 2));
        }
    }

    [Fact]
    public void AppliedSettingsGoToTheirFilesAndTheDisplayComesBackAtTheNextStart()
    {
        using (var game = new GameRun())
        {
            // The script changes resolution, window mode, advanced tweakables and units, applies,
            // closes, and then clicks File so that its printed position can be checked.
            string output = game.Run("Sample", "click Settings", "click 1920 × 1080  ▼", "click 1600 × 900", "click Borderless window  ▼", "click Windowed",
                "click Advanced tweakables", "click m/t  ▼", "click ft/lb", "click Apply", "click Close", "click File");
            // The header stays beside the top bar at the new size.
            Assert.Contains("clicked Button \"File\" at 551,18", output);
            // Display and editor choices go to the plugin's PluginData files, while the tweakables
            // flag goes to the game's own settings.cfg.
            string data = Path.Combine(game.Root, "GameData", "CraftHelper", "PluginData");
            string display = File.ReadAllText(Path.Combine(data, "display.cfg"));
            Assert.Contains("width = 1600", display);
            Assert.Contains("mode = 3", display);
            Assert.Contains("imperial = True", File.ReadAllText(Path.Combine(data, "editor.cfg")));
            Assert.Contains("ADVANCED_TWEAKABLES = True", File.ReadAllText(Path.Combine(game.Root, "settings.cfg")));
            // A fresh run must start at the saved size and window mode.
            Assert.Contains("display 1600x900 Windowed", game.Run("Sample", "editor"));
        }
    }

    [Fact]
    public void TheAxisWidgetLooksAlongAnAxisZoomsPansAndLeavesOnARightDrag()
    {
        using (var game = new GameRun())
        {
            // 3D enters the viewport and X looks along an axis. The wheel zooms, a shift
            // right-drag pans, and a plain right-drag then leaves the axis view.
            string output = game.Run("Sample", "click 3D", "click X", "scroll @960,540 -2", "drag right shift @900,600 @1000,620", "editor",
                "drag right @900,600 @1000,600", "editor");
            // The axis view is orthographic and looks down negative x, at the zoomed size and
            // panned centre.
            Assert.Contains("camera orthographic size 14.6 at (35,15.5,-2.7) looking (-1,0,0)", After(output, "editor", 1));
            // The orbit resumes around the axis view's panned centre, at its height and zoomed distance.
            Assert.Contains("camera perspective fov 60 at (22.2,15.5,-14.8)", After(output, "editor", 2));
        }
    }

    [Fact]
    public void TheViewportMutesTheHangarAndShadesPartsFlatUntilItIsOff()
    {
        using (var game = new GameRun())
        {
            // No shadows is switched on and applied before the viewport opens. The first 3D click
            // and zoom produce the "on" dump, and a second 3D click turns the viewport off.
            string output = game.Run("Sample", "click Settings", "click No shadows in 3D viewport", "click Apply", "click Close", "click 3D", "scroll @960,540 20", "editor", "click 3D", "editor");
            string on = After(output, "editor", 1), off = After(output, "editor", 2);
            // Zooming by 20 leaves the perspective camera at this position.
            Assert.Contains("camera perspective fov 60 at (0,2,-34.3)", on);
            Assert.Contains("Hangar ambience muted", on);
            Assert.Contains("Hangar light shadows None", on);
            // While the viewport is on, parts use the unlit shader, and the bumped specular shader
            // returns once it is off.
            Assert.Contains("part shaders KSP/Unlit", on);
            Assert.Contains("Hangar ambience on", off);
            Assert.Contains("part shaders KSP/Bumped Specular", off);
        }
    }

    [Fact]
    public void HiddenUiComesBackWithEsc()
    {
        using (var game = new GameRun())
        {
            // The screen dumps and the editor's own ui hidden or shown state must agree before and
            // after Esc.
            string output = game.Run("Sample", "click Hide UI", "screen", "editor", "key esc", "screen", "editor");
            Assert.DoesNotContain("\"File\"", After(output, "screen", 1));
            Assert.Contains("ui hidden", After(output, "editor", 1));
            Assert.Contains("\"File\"", After(output, "screen", 2));
            Assert.Contains("ui shown", After(output, "editor", 2));
        }
    }

    [Fact]
    public void AClickOverAPluginWindowDoesNotReachTheEditor()
    {
        using (var game = new GameRun())
        {
            // With Move active, right-clicking the tank and opening Part properties puts a plugin
            // window under the centre point. A click there reports hovering the pod but selects
            // nothing. After Close, the same click selects the pod.
            string output = game.Run("Sample", "key g", "rclick fuelTank", "click Part properties", "click @960,540", "editor", "click Close", "click @960,540", "editor");
            Assert.Contains("over mk1pod.v2_1", After(output, "editor", 1));
            Assert.Contains("selected none", After(output, "editor", 1));
            Assert.Contains("selected mk1pod.v2_1", After(output, "editor", 2));
        }
    }

    [Fact]
    public void ARightClickOnAPinOpensItsOwnPopupInsteadOfThePartWindow()
    {
        using (var game = new GameRun())
        {
            // A ruler marker is pinned on the tank and then right-clicked. The part window must
            // close and a popup with the Pin tooltip must appear.
            string output = game.Run("Sample", "pick CraftSettingsRulerMarker", "drop fuelTank", "rclick CraftSettingsRulerMarker", "screen");
            Assert.Contains("part window closed", output);
            Assert.Contains("tip=\"Pin\"", After(output, "screen"));
        }
    }

    [Fact]
    public void GizmoDragsShowTheirReadoutAndTheMoveLimitLiftsTheFineClamp()
    {
        using (var game = new GameRun())
        {
            // The Move tool selects at 960,640 and drags the gizmo along x by 3. The shift drag is
            // made before and after lifting the move limit. The Rotate tool then drags around z by
            // 30.
            string output = game.Run("Sample", "key g", "click @960,640", "gizmo x 3", "screen", "gizmo release", "gizmo x 3 shift", "gizmo release",
                "click Remove move distance limit", "gizmo x 3 shift", "gizmo release", "mouse 960 590", "key t", "click @960,590", "gizmo z 30", "screen");
            Assert.Contains("\"Moved 1.403 m\"", After(output, "screen", 1));
            // Before the limit is lifted, the shift drag leaves the part at x 0.2. After it is
            // lifted, the same drag reaches x 3.2, the full 3 further.
            Assert.Contains("at (0.2,11.6,0)", After(output, "gizmo x 3 shift", 1));
            Assert.Contains("at (3.2,11.6,0)", After(output, "gizmo x 3 shift", 2));
            // The rotate readout shows the drag amount with two decimals.
            Assert.Contains("\"Rotated 30.00°\"", After(output, "screen", 2));
        }
    }

    [Fact]
    public void ThePartWindowShowsTheMassAndOpensPartProperties()
    {
        using (var game = new GameRun())
        {
            string output = game.Run("Sample", "rclick fuelTank", "screen", "click Part properties", "screen");
            Assert.Contains("\"Mass: 2.250 t\"", After(output, "screen", 1));
            // Part properties must appear only after its button in the part window is clicked.
            Assert.DoesNotContain("Label \"Part properties\"", After(output, "screen", 1));
            Assert.Contains("Label \"Part properties\"", After(output, "screen", 2));
        }
    }

    [Fact]
    public void HoveringAnIconShowsItsTooltip()
    {
        using (var game = new GameRun())
        {
            // Moving the mouse to 323,115 hovers the measuring icon, whose tooltip is absent
            // before the hover.
            string output = game.Run("Sample", "screen", "mouse 323 115", "screen");
            Assert.DoesNotContain("Label \"Measure length\"", After(output, "screen", 1));
            Assert.Contains("Label \"Measure length\"", After(output, "screen", 2));
        }
    }

    [Fact]
    public void TheHistoryWindowShowsAThumbnailPerPartCard()
    {
        using (var game = new GameRun())
        {
            // "screen all" dumps the whole history window.
            string history = After(game.Run("Sample", "click Work history", "frames 60", "screen all"), "screen all");
            // Cards are counted as labels whose rect starts at x 374, and each card must have
            // exactly one preview texture.
            int cards = history.Split('\n').Count(l => l.StartsWith("  Label \"", StringComparison.Ordinal) && l.Contains("[374,"));
            int thumbnails = history.Split('\n').Count(l => l.Contains("Texture \"CraftHelper part preview\""));
            Assert.True(cards >= 5, history);
            Assert.Equal(cards, thumbnails);
        }
    }
}
