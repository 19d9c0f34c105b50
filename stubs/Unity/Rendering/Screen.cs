// Stand-in for UnityEngine.Screen and ScreenCapture (Unity engine display): a 1920x1080 full-screen display unless
// the host sets another size; nothing is shown, so a screenshot is a blank (black) PNG of the screen's size.
using System.IO;

namespace UnityEngine
{
    public static class Screen
    {
        const int k_DefaultWidth = 1920;
        const int k_DefaultHeight = 1080;

        static int s_Width = k_DefaultWidth;
        static int s_Height = k_DefaultHeight;
        static bool s_FullScreen = true;

        public static int width => s_Width;

        public static int height => s_Height;

        public static bool fullScreen
        {
            get => s_FullScreen;
            set => s_FullScreen = value;
        }

        // No notch or rounded corners: the whole screen is safe.
        public static Rect safeArea => new Rect(0f, 0f, s_Width, s_Height);

        // For the host (Player, tests): the size of the display the game runs on.
        internal static void SetSize(int w, int h)
        {
            s_Width = Mathf.Max(1, w);
            s_Height = Mathf.Max(1, h);
        }
    }

    public static class ScreenCapture
    {
        public static void CaptureScreenshot(string filename) => CaptureScreenshot(filename, 1);

        // Writes a blank image of the screen's size (times superSize) to the file.
        internal static void CaptureScreenshot(string filename, int superSize)
        {
            if (string.IsNullOrEmpty(filename))
            {
                Debug.LogError("ScreenCapture.CaptureScreenshot: no file name given.");
                return;
            }
            int scale = Mathf.Max(1, superSize);
            try
            {
                string folder = Path.GetDirectoryName(Path.GetFullPath(filename));
                if (!string.IsNullOrEmpty(folder))
                {
                    Directory.CreateDirectory(folder);
                }
                File.WriteAllBytes(filename, PngWriter.Blank(Screen.width * scale, Screen.height * scale));
            }
            catch (IOException e)
            {
                Debug.LogError("ScreenCapture.CaptureScreenshot: could not write " + filename + ": " + e.Message);
            }
            catch (System.UnauthorizedAccessException e)
            {
                Debug.LogError("ScreenCapture.CaptureScreenshot: could not write " + filename + ": " + e.Message);
            }
        }
    }
}
