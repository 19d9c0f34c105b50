// Stand-in helper for Unity's UI geometry (no Unity type of its own): screen size, screen rays through a camera or
// straight into an overlay canvas, and where a screen-space camera canvas sits.
using System;

namespace UnityEngine
{
    internal static class UiGeometry
    {
        internal const float k_DefaultScreenWidth = 1920f;
        internal const float k_DefaultScreenHeight = 1080f;
        internal const float k_PlaneDistance = 100f;

        // The screen in pixels: what Screen reports, or 1920x1080 when it reports nothing.
        internal static Vector2 ScreenSize()
        {
            float w = Screen.width;
            float h = Screen.height;
            if (w <= 0f || h <= 0f)
            {
                return new Vector2(k_DefaultScreenWidth, k_DefaultScreenHeight);
            }
            return new Vector2(w, h);
        }

        // The pixels a camera draws into: its target texture, else the screen.
        internal static Vector2 CameraPixels(Camera cam)
        {
            RenderTexture target = cam.targetTexture;
            if (target != null && target.width > 0 && target.height > 0)
            {
                return new Vector2(target.width, target.height);
            }
            return ScreenSize();
        }

        // The ray for a screen point. Without a camera (an overlay canvas) it runs straight along +z through (x, y).
        internal static void ScreenRay(Camera cam, Vector2 screenPoint, out Vector3 origin, out Vector3 direction)
        {
            if (cam == null)
            {
                origin = new Vector3(screenPoint.x, screenPoint.y, -k_PlaneDistance);
                direction = Vector3.forward;
                return;
            }
            Vector2 pixels = CameraPixels(cam);
            float nx = screenPoint.x / pixels.x * 2f - 1f;
            float ny = screenPoint.y / pixels.y * 2f - 1f;
            float aspect = cam.aspect > 0f ? cam.aspect : pixels.x / pixels.y;
            Transform t = cam.transform;
            Quaternion rotation = t.rotation;
            if (cam.orthographic)
            {
                float halfHeight = cam.orthographicSize;
                origin = t.position + rotation * new Vector3(nx * halfHeight * aspect, ny * halfHeight, 0f);
                direction = rotation * Vector3.forward;
                return;
            }
            float tanHalf = (float)Math.Tan(cam.fieldOfView * 0.5f * Math.PI / 180.0);
            origin = t.position;
            direction = (rotation * new Vector3(nx * tanHalf * aspect, ny * tanHalf, 1f)).normalized;
        }

        // Where a ray meets the plane of a rect (through its position, facing along its forward axis).
        internal static bool RayToRectPlane(RectTransform rect, Vector3 origin, Vector3 direction, bool allowBehind, out Vector3 world)
        {
            world = Vector3.zero;
            Vector3 normal = rect.rotation * Vector3.forward;
            float denominator = Vector3.Dot(normal, direction);
            if (Math.Abs(denominator) < 1e-8f)
            {
                return false;
            }
            float distance = Vector3.Dot(normal, rect.position - origin) / denominator;
            if (distance < 0f && !allowBehind)
            {
                return false;
            }
            world = origin + direction * distance;
            return true;
        }

        // A screen-space camera canvas: in front of the camera at the plane distance, facing the way it looks,
        // with a world scale per canvas pixel (before the canvas scale factor) that fills the view.
        internal static void CanvasInFrontOf(Camera cam, Vector2 screen, out Vector3 position, out Quaternion rotation, out float scalePerPixel)
        {
            Transform t = cam.transform;
            rotation = t.rotation;
            position = t.position + rotation * new Vector3(0f, 0f, k_PlaneDistance);
            float worldHeight = cam.orthographic
                ? 2f * cam.orthographicSize
                : 2f * k_PlaneDistance * (float)Math.Tan(cam.fieldOfView * 0.5f * Math.PI / 180.0);
            scalePerPixel = worldHeight / screen.y;
        }
    }
}
