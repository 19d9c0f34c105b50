// Stand-in for UnityEngine.SystemInfo (Unity engine device info): a plain Linux desktop whose OpenGL device has a
// neutral name that names no known GPU, so the project's own rules and benchmark decide about it. The values are
// fields the host or tests may change.
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class SystemInfo
    {
        internal static string s_DeviceModel = "Linux Desktop";
        internal static string s_GraphicsDeviceName = "Stand-in OpenGL Renderer";
        internal static GraphicsDeviceType s_GraphicsDeviceType = GraphicsDeviceType.OpenGLCore;
        internal static string s_GraphicsDeviceVersion = "OpenGL 4.5 (Core Profile)";
        internal static string s_OperatingSystem = "Linux 6.1 64bit";
        internal static string s_ProcessorType = "x86-64 processor";
        internal static int s_SystemMemorySize = 16384;
        internal static bool s_SupportsAsyncGPUReadback = true;

        SystemInfo()
        {
        }

        public static string deviceModel => s_DeviceModel;

        public static string graphicsDeviceName => s_GraphicsDeviceName;

        public static GraphicsDeviceType graphicsDeviceType => s_GraphicsDeviceType;

        public static string graphicsDeviceVersion => s_GraphicsDeviceVersion;

        public static string operatingSystem => s_OperatingSystem;

        public static string processorType => s_ProcessorType;

        public static int processorCount => System.Environment.ProcessorCount;

        // In megabytes.
        public static int systemMemorySize => s_SystemMemorySize;

        public static bool supportsAsyncGPUReadback => s_SupportsAsyncGPUReadback;

        // Every render texture format holds pixels here.
        public static bool SupportsRenderTextureFormat(RenderTextureFormat format) => true;
    }
}
