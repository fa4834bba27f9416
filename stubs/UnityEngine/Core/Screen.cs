// Stand-in for Unity's engine (UnityEngine): the screen (window size and mode, the display's modes).
using System;

namespace UnityEngine {
    public enum FullScreenMode {
        ExclusiveFullScreen = 0,
        FullScreenWindow = 1,
        MaximizedWindow = 2,
        Windowed = 3
    }

    public struct Resolution {
        public int width { get; set; }
        public int height { get; set; }
        public int refreshRate { get; set; }
        public override string ToString() { return width + " x " + height + " @ " + refreshRate + "Hz"; }
    }

    public static class Screen {
        // The stand-in's display: a 1920x1080 monitor at 60 Hz and the modes it offers.
        static readonly Resolution Desktop = Mode(1920, 1080);
        static readonly Resolution[] Modes = { Mode(1280, 720), Mode(1366, 768), Mode(1600, 900), Mode(1920, 1080) };
        static int s_Refresh = 60;

        static Resolution Mode(int w, int h) { return new Resolution { width = w, height = h, refreshRate = 60 }; }

        public static int width { get; private set; } = 1920;
        public static int height { get; private set; } = 1080;
        public static FullScreenMode fullScreenMode { get; private set; } = FullScreenMode.FullScreenWindow;

        // As in Unity: the desktop mode, except in exclusive full screen where it is the mode in use.
        public static Resolution currentResolution {
            get { return fullScreenMode == FullScreenMode.ExclusiveFullScreen ? new Resolution { width = width, height = height, refreshRate = s_Refresh } : Desktop; }
        }

        public static Resolution[] resolutions { get { return (Resolution[])Modes.Clone(); } }

        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode, int preferredRefreshRate = 0) {
            if (width <= 0 || height <= 0) return;
            Screen.width = width;
            Screen.height = height;
            fullScreenMode = fullscreenMode;
            s_Refresh = preferredRefreshRate > 0 ? preferredRefreshRate : Desktop.refreshRate;
        }
    }
}
