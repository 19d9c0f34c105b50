/*
 * Builds a hidden light meter at a world point: a grey matte quad card plus a
 * PhotonicSurfaceSensor, all on layer 31. Create assembles it switched off, Measure aims the card
 * at the sun, activates it and limits the sensor's probe camera to layer 31, and Stop switches it
 * off again. HideFrom strips that layer from any other camera so the card never shows in the
 * player's view. The material and mesh are built once and shared by every meter.
 */
using UnityEngine;

namespace Game.Detective
{
    // A matte card with a sensor camera behind it, kept on its own layer so that
    // only the sensor sees it.
    public sealed class DetectiveLightMeter : MonoBehaviour
    {
        /// <summary>
        /// Layer 31 is the highest of Unity's 32 layers. Measure and HideFrom build their culling
        /// masks from it, and DetectiveSun's default occluder mask leaves it out, so the card never
        /// blocks the sun tests.
        /// </summary>
        public const int MeterLayer = 31;

        PhotonicSurfaceSensor m_Sensor;
        Transform m_Card;

        static Material s_Matte;
        static Mesh s_Quad;

        /// <summary>
        /// Until Create has added the sensor, these report not ready, zero luminance, black and no
        /// texture rather than failing.
        /// </summary>
        public bool Ready => m_Sensor != null && m_Sensor.HasValidReading;
        public float Luminance => m_Sensor != null ? m_Sensor.CurrentLuminance : 0f;
        public Color Colour => m_Sensor != null ? m_Sensor.CurrentColor : Color.black;
        public RenderTexture View => m_Sensor != null ? m_Sensor.ProbeTexture : null;

        public static DetectiveLightMeter Create(Transform parent, Vector3 point)
        {
            var go = new GameObject("RenderedLightMeter");
            // The parent keeps world position, and the position is then set in world space, so
            // point is a world coordinate whatever the parent's transform.
            go.transform.SetParent(parent, true);
            go.transform.position = point;
            go.layer = MeterLayer;
            var self = go.AddComponent<DetectiveLightMeter>();

            var cardGo = new GameObject("MatteCard");
            cardGo.layer = MeterLayer;
            cardGo.transform.SetParent(go.transform, false);
            cardGo.transform.localScale = Vector3.one * 0.7f;
            cardGo.AddComponent<MeshFilter>().sharedMesh = Quad();
            var renderer = cardGo.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = Matte();
            // The card casts no shadow but receives them, so shade over the spot darkens the card
            // while the card itself shades nothing.
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = true;
            self.m_Card = cardGo.transform;

            // Off until a measurement is asked for; activating the object is
            // what brings the sensor online.
            go.SetActive(false);
            // The sensor is added after deactivation, so Unity holds back its Awake and OnEnable
            // until Measure activates the object, by which time these fields are set.
            self.m_Sensor = go.AddComponent<PhotonicSurfaceSensor>();
            self.m_Sensor.ReceiverPlate = renderer;
            self.m_Sensor.WakeRadius = 0f;
            self.m_Sensor.UseBaselineCompensation = false;
            return self;
        }

        // Turn the card's face towards the sun, switch the meter on and let its
        // camera see only the meter layer.
        public void Measure(Vector3 toSun)
        {
            // Forward points away from the sun, so the quad's Vector3.back face, its lit side,
            // looks at the sun.
            transform.rotation = Quaternion.LookRotation(-toSun.normalized, Vector3.up);
            if (!gameObject.activeSelf) gameObject.SetActive(true);
            // The mask is set after ConfigureProbe on every call, so whatever mask the probe had
            // before ends up as layer 31 alone.
            m_Sensor.ConfigureProbe();
            var cam = m_Sensor.ProbeCamera;
            if (cam != null)
            {
                // 1 << 31 is the sign bit of an int; as a mask it still selects layer 31 only.
                cam.cullingMask = (1 << MeterLayer);
                cam.gameObject.layer = MeterLayer;
            }
        }

        public void Stop()
        {
            if (gameObject.activeSelf) gameObject.SetActive(false);
        }

        public static void HideFrom(Camera cam)
        {
            // Only that one bit is cleared, so the camera's other layers stay as they were; a null
            // camera is skipped.
            if (cam != null) cam.cullingMask &= ~(1 << MeterLayer);
        }

        static Material Matte()
        {
            if (s_Matte != null) return s_Matte;
            s_Matte = new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = "DetectiveMatteCard" };
            s_Matte.SetColor("_BaseColor", new Color(0.8f, 0.8f, 0.8f, 1f));
            // Each property is set only if the shader has it. With smoothness, metallic and
            // specular at zero, the card is purely diffuse, so its brightness follows the light
            // reaching it rather than the viewing angle.
            if (s_Matte.HasProperty("_Smoothness")) s_Matte.SetFloat("_Smoothness", 0f);
            if (s_Matte.HasProperty("_Metallic")) s_Matte.SetFloat("_Metallic", 0f);
            if (s_Matte.HasProperty("_SpecularHighlights")) s_Matte.SetFloat("_SpecularHighlights", 0f);
            s_Matte.EnableKeyword("_SPECULARHIGHLIGHTS_OFF");
            return s_Matte;
        }

        static Mesh Quad()
        {
            if (s_Quad != null) return s_Quad;
            s_Quad = new Mesh { name = "DetectiveMeterCard" };
            s_Quad.vertices = new[]
            {
                new Vector3(-0.5f, -0.5f, 0f), new Vector3(0.5f, -0.5f, 0f),
                new Vector3(0.5f, 0.5f, 0f),   new Vector3(-0.5f, 0.5f, 0f)
            };
            // Seen from local -Z these triangles run clockwise, which is Unity's front-face order.
            // This matches the Vector3.back normals, so the rendered face is the one Measure turns
            // towards the sun.
            s_Quad.triangles = new[] { 0, 2, 1, 0, 3, 2 };
            s_Quad.normals = new[] { Vector3.back, Vector3.back, Vector3.back, Vector3.back };
            s_Quad.uv = new[] { Vector2.zero, Vector2.right, Vector2.one, Vector2.up };
            s_Quad.RecalculateBounds();
            return s_Quad;
        }
    }
}
