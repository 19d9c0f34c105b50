/*
 * Builds short-lived HDR light effects: Additive gives a soft-dot additive material, and the Beam
 * coroutine grows an emissive shaft, in dark scenes a second gap rod, then ramps a point light
 * where they meet. Every rod shares one lazily built mesh and only places and stretches it between
 * two points. After the light ramp, the rods are destroyed after 2.6 seconds while FadeAndDie dims
 * the light over the same span and then removes it. All timing uses unscaled time, so a paused
 * time scale does not stall the effect.
 */
using System.Collections;
using Game.Nocturne;
using UnityEngine;

namespace Game.Detective
{
    /// <summary>
    /// The Detective set's HDR look, made of the same toolkit as NocturneFx:
    /// soft-dot cards with the URP 'Particles/Unlit' additive pattern, and
    /// emissive rods that cast no shadows.
    /// </summary>
    [global::Unity.Scripting.LifecycleManagement.NoAutoStaticsCleanup]
    public static class DetectiveFx
    {
        /// <summary>Soft-dot HDR card.</summary>
        public static Material Additive(string name)
        {
            // Prefer the committed scene material (Detective/FxAdditive).
            // If it's ever missing, the NocturneFx.MakeAdditive fallback
            // below carries the full recipe.
            var prefab = Resources.Load<Material>("Detective/FxAdditive");
            // Cloning the stored material means the name and texture set below never change the
            // shared asset.
            var m = prefab != null ? new Material(prefab) : null;
            if (m == null)
            {
                var shader = Shader.Find("Universal Render Pipeline/Particles/Unlit");
                // Without the particle shader the method returns null, so callers must handle a
                // missing material.
                if (shader == null) return null;
                m = new Material(shader);
                NocturneFx.MakeAdditive(m);
            }
            m.name = name;
            m.mainTexture = NocturneFx.SoftDot;
            // The soft dot is also written to _BaseMap only when the shader has that property.
            if (m.HasProperty("_BaseMap")) m.SetTexture("_BaseMap", NocturneFx.SoftDot);
            return m;
        }

        /// <summary>
        /// A shaft of light pouring down from the sky, a gap-filler rod when
        /// the target is dark, and a flare light where they meet. Warm if the
        /// gap is sunlit, night-cold if it's dark.
        /// </summary>
        public static IEnumerator Beam(Vector3 from, Vector3 end, bool sunlit, float seconds)
        {
            Vector3 down = (end - from).normalized;
            // Sunlit, the shaft grows from end to from; dark, it starts 14 units beyond end on the
            // from-to-end line and stops at end. Example: from (0,0,0), end (0,-2,0) gives skyTop
            // (0,-16,0).
            Vector3 skyTop = sunlit ? end : end + down * 14f;
            Color hdrShaft = new Color(4.0f, 2.9f, 1.2f);
            Color hdrGap = new Color(1.4f, 2.2f, 4.0f);
            var shaft = new Rod("ShowdownShaft", hdrShaft, 0.14f);
            // Only the dark case gets a gap rod; the null is checked before each later use.
            Rod gap = sunlit ? null : new Rod("ShowdownGap", hdrGap, 0.07f);
            var lightGo = new GameObject("ShowdownFlare");
            lightGo.transform.position = from;
            var flare = lightGo.AddComponent<Light>();
            flare.type = LightType.Point;
            flare.color = sunlit ? new Color(1f, 0.78f, 0.35f) : new Color(0.45f, 0.65f, 1f);
            flare.range = 5f;
            flare.intensity = 0f;
            flare.shadows = LightShadows.None;
            Vector3 shaftEnd = sunlit ? from : end;
            float t = 0f;
            while (t < seconds)
            {
                // SmoothStep eases the growth, so the tip moves slowly at both ends and reaches
                // halfway at t = seconds/2.
                float e = Mathf.SmoothStep(0f, 1f, t / seconds);
                // On the first frame the rod has zero length, so Set keeps it hidden.
                shaft.Set(skyTop, Vector3.Lerp(skyTop, shaftEnd, e));
                yield return null;
                t += Time.unscaledDeltaTime;
            }
            // The loop can exit short of full length, or never run when seconds is zero or less,
            // so the shaft is snapped to its final span.
            shaft.Set(skyTop, shaftEnd);
            if (gap != null)
            {
                // The gap closes: the dark reach swallows the shaft's end.
                t = 0f;
                while (t < 0.35f)
                {
                    // The gap rod grows linearly from end to from in 0.35 seconds, joining the
                    // shaft's end to the flare.
                    gap.Set(end, Vector3.Lerp(end, from, t / 0.35f));
                    yield return null;
                    t += Time.unscaledDeltaTime;
                }
                gap.Set(end, from);
            }
            t = 0f;
            while (t < 0.45f)
            {
                // The peak is 10 when sunlit and 7 when dark; the loop exits just below it, and
                // FadeAndDie fades from whatever value was reached.
                flare.intensity = Mathf.Lerp(0f, sunlit ? 10f : 7f, t / 0.45f);
                yield return null;
                t += Time.unscaledDeltaTime;
            }
            // The 2.6 second delay matches the light's fade so everything disappears together.
            Object.Destroy(shaft.Go, 2.6f);
            if (gap != null) Object.Destroy(gap.Go, 2.6f);
            lightGo.AddComponent<FadeAndDie>().Begin(flare, 2.6f);
        }

        /// <summary>
        /// One mesh is built once and shared by every rod.
        /// </summary>
        private static Mesh s_RodMesh;

        private static Mesh RodMesh()
        {
            if (s_RodMesh != null) return s_RodMesh;
            var m = new Mesh { name = "DetectiveRod" };
            // Two crossed unit quads, one in the XZ plane and one in YZ, run from z 0 to 1, so
            // scaling z by length and x, y by width yields a rod from the origin.
            m.vertices = new[]
            {
                new Vector3(-0.5f, 0, 0), new Vector3(0.5f, 0, 0), new Vector3(0.5f, 0, 1), new Vector3(-0.5f, 0, 1),
                new Vector3(0, -0.5f, 0), new Vector3(0, 0.5f, 0), new Vector3(0, 0.5f, 1), new Vector3(0, -0.5f, 1),
                new Vector3(-0.5f, 0, 0), new Vector3(0.5f, 0, 0), new Vector3(0.5f, 0, 1), new Vector3(-0.5f, 0, 1),
                new Vector3(0, -0.5f, 0), new Vector3(0, 0.5f, 0), new Vector3(0, 0.5f, 1), new Vector3(0, -0.5f, 1)
            };
            // Each quad is listed in both windings so it shows from either side.
            m.triangles = new[] { 0, 2, 1, 0, 3, 2, 8, 9, 10, 8, 10, 11, 4, 6, 5, 4, 7, 6, 12, 13, 14, 12, 14, 15 };
            m.RecalculateNormals();
            m.RecalculateBounds();
            s_RodMesh = m;
            return m;
        }

        private sealed class Rod
        {
            public readonly GameObject Go;
            private readonly float m_Width;

            public Rod(string name, Color hdr, float width)
            {
                m_Width = width;
                Go = new GameObject(name);
                Go.AddComponent<MeshFilter>().sharedMesh = RodMesh();
                var mr = Go.AddComponent<MeshRenderer>();
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                mr.receiveShadows = false;
                // URP Lit with EMISSION so the rod reads as light; culling
                // off because a column viewed edge-on should not go dark.
                var shader = Shader.Find("Universal Render Pipeline/Lit");
                if (shader != null)
                {
                    var m = new Material(shader) { name = name };
                    // The base colour is the HDR colour divided by four and clamped, e.g. the
                    // shaft's (4, 2.9, 1.2) becomes (1, 0.725, 0.3).
                    Color dim = new Color(
                        Mathf.Clamp01(hdr.r / 4f),
                        Mathf.Clamp01(hdr.g / 4f),
                        Mathf.Clamp01(hdr.b / 4f));
                    m.SetColor("_BaseColor", dim);
                    m.SetColor("_EmissionColor", hdr);
                    m.EnableKeyword("_EMISSION");
                    m.globalIlluminationFlags = MaterialGlobalIlluminationFlags.None;
                    if (m.HasProperty("_Cull")) m.SetFloat("_Cull", (float)UnityEngine.Rendering.CullMode.Off);
                    mr.sharedMaterial = m;
                }
                // The rod stays hidden until Set gives it a length.
                Go.SetActive(false);
            }

            public void Set(Vector3 a, Vector3 b)
            {
                Vector3 d = b - a;
                float len = d.magnitude;
                // A span under 0.001 hides the rod, which also avoids dividing by a near-zero
                // length.
                if (len < 0.001f) { Go.SetActive(false); return; }
                Go.SetActive(true);
                // The pivot sits at a with local z facing b, so the z scale of len puts the far
                // end exactly at b.
                Go.transform.SetPositionAndRotation(a, Quaternion.LookRotation(d / len));
                Go.transform.localScale = new Vector3(m_Width, m_Width, len);
            }
        }

        private sealed class FadeAndDie : MonoBehaviour
        {
            private Light m_Light;
            private float m_Start;
            private float m_From;
            private float m_Seconds;
            public void Begin(Light l, float seconds) { m_Light = l; m_From = l.intensity; m_Seconds = seconds; m_Start = Time.unscaledTime; }
            void Update()
            {
                // Past 1, Lerp clamps the intensity at zero, and the whole flare object is
                // destroyed.
                float t = (Time.unscaledTime - m_Start) / m_Seconds;
                if (m_Light != null) m_Light.intensity = Mathf.Lerp(m_From, 0f, t);
                if (t >= 1f) Destroy(gameObject);
            }
        }
    }
}
