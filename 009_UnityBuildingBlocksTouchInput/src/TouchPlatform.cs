/*
 * Maps Unity's runtime platform and mobile flag onto the TouchPlatforms flags that the rig filters
 * by. Current reads both from UnityEngine.Device.Application and recomputes only when either one
 * changes, while From holds the mapping itself as a pure function.
 */
using UnityEngine;
using RuntimePlatform = UnityEngine.RuntimePlatform;

namespace Unity.BuildingBlocks.TouchInput
{
    /// <summary>
    /// The platforms a touch rig can be shown on, as flags so a rig can pick several.
    /// </summary>
    [System.Flags]
    public enum TouchPlatforms
    {
        Editor = 1 << 0,
        Desktop = 1 << 1,
        WebDesktop = 1 << 2,
        WebMobile = 1 << 3,
        Android = 1 << 4,
        IOS = 1 << 5,
        Console = 1 << 6
    }

    /// <summary>
    /// Picks the runtime platform in the TouchPlatforms vocabulary. Web builds are split into desktop and mobile
    /// by isMobilePlatform.
    /// </summary>
    public static class TouchPlatform
    {
        /// <summary>
        /// Every bit is set, so a ShowOn of All matches any platform value.
        /// </summary>
        public const TouchPlatforms All = (TouchPlatforms)~0;

        /// <summary>
        /// Cast from -1 so the first read of Current differs from the live platform and computes
        /// the mapping.
        /// </summary>
        static RuntimePlatform s_LastPlatform = (RuntimePlatform)(-1);
        static bool s_LastMobile;
        static TouchPlatforms s_Last;

        /// <summary>The platform this process is running on right now, cached until either input changes.</summary>
        public static TouchPlatforms Current
        {
            get
            {
                RuntimePlatform platform = UnityEngine.Device.Application.platform;
                bool mobile = UnityEngine.Device.Application.isMobilePlatform;
                if (platform != s_LastPlatform || mobile != s_LastMobile)
                {
                    s_LastPlatform = platform;
                    s_LastMobile = mobile;
                    s_Last = From(platform, mobile);
                }
                return s_Last;
            }
        }

        /// <summary>The platform a (RuntimePlatform, isMobilePlatform) pair belongs to, so the table is testable without a device.</summary>
        public static TouchPlatforms From(RuntimePlatform platform, bool isMobilePlatform)
        {
            switch (platform)
            {
                case RuntimePlatform.WindowsEditor:
                case RuntimePlatform.OSXEditor:
                case RuntimePlatform.LinuxEditor:
                    return TouchPlatforms.Editor;
                case RuntimePlatform.IPhonePlayer:
                    return TouchPlatforms.IOS;
                case RuntimePlatform.Android:
                    return TouchPlatforms.Android;
                case RuntimePlatform.WebGLPlayer:
                    // Web is the only case where the mobile flag matters: a phone browser reads
                    // WebMobile and a desktop browser reads WebDesktop.
                    return isMobilePlatform ? TouchPlatforms.WebMobile : TouchPlatforms.WebDesktop;
                case RuntimePlatform.tvOS:
                    return TouchPlatforms.Console;
                default:
                    // Consoles are matched by name so that every PlayStation, Xbox and Switch variant counts.
                    string name = platform.ToString();
                    // Matching is ordinal on the enum name; anything left unmatched falls back to
                    // Desktop.
                    if (name.StartsWith("PS", System.StringComparison.Ordinal) || name.Contains("Xbox") || name.StartsWith("Switch", System.StringComparison.Ordinal))
                        return TouchPlatforms.Console;
                    return TouchPlatforms.Desktop;
            }
        }
    }
}
