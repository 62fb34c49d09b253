// Stand-in for Unity's Screen and Cursor: a 1920x1080 display whose window size follows SetResolution, and the cursor's lock and visibility flags. Nothing is shown.
namespace UnityEngine
{
    public enum FullScreenMode { FullScreenWindow = 1, Windowed = 3 }
    public enum CursorLockMode { None = 0, Locked = 1 }

    public struct Resolution
    {
        public int width { get; set; }
        public int height { get; set; }
    }

    public static class Screen
    {
        public static int width { get; private set; } = 1920;
        public static int height { get; private set; } = 1080;
        public static Resolution currentResolution => new Resolution { width = 1920, height = 1080 };

        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode)
        {
            if (width > 0) Screen.width = width;
            if (height > 0) Screen.height = height;
        }
    }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; } = CursorLockMode.None;
        public static bool visible { get; set; } = true;
    }
}
