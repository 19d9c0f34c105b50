/*
 * Holds a pawn item up in front of the counter view so its clues can be found. Setup takes the
 * camera and the HUD once. Begin lifts the item onto the inspect anchor, remembering where it lay,
 * and End puts it straight back (End is safe to call when nothing is held). While an item is held,
 * dragging with the mouse turns it, the scroll wheel brings it closer, and F toggles the lamp, under
 * which a curse's sigil fades in and its clue can show. Glints near the pointer show and grow; one
 * on the near side of the item that stays under the pointer for a moment is found: PawnItem.Discover
 * records it, and then Discovered tells the caller.
 */
using UnityEngine;

namespace DorbeBex
{
    /// <summary>The counter loupe: turn an item, light it, and find its clues.</summary>
    public class Inspector : MonoBehaviour
    {
        /// <summary>Called with the clue index right after PawnItem.Discover has recorded it.</summary>
        public System.Action<int> Discovered;

        /// <summary>True while an item is held; a held item that is destroyed ends it.</summary>
        public bool Active => m_Item != null;

        /// <summary>Degrees the item turns per pixel of mouse drag.</summary>
        const float k_TurnPerPixel = 0.4f;
        /// <summary>Screen radius, in pixels, inside which glints show around the pointer.</summary>
        const float k_FocusRadius = 160f;
        /// <summary>A glint within this many pixels of the pointer is being studied.</summary>
        const float k_FindRadius = 24f;
        /// <summary>Seconds a glint must stay under the pointer to be found.</summary>
        const float k_StudySeconds = 0.5f;
        /// <summary>Seconds the item takes to glide from where it lay onto the anchor.</summary>
        const float k_LiftSeconds = 0.25f;
        /// <summary>Each scroll step brings the item this much nearer, up to k_NearMax.</summary>
        const float k_NearStep = 0.04f;
        const float k_NearMax = 0.3f;

        Camera m_Cam;
        ShopHud m_Hud;
        Light m_LampLight;

        PawnItem m_Item;
        Transform m_Anchor;
        /// <summary>Where the item lay before Begin, restored by End.</summary>
        Transform m_HomeParent;
        Vector3 m_HomePos;
        Quaternion m_HomeRot;
        /// <summary>The item's pose under the anchor when it was lifted, eased out of over k_LiftSeconds.</summary>
        Vector3 m_LiftPos;
        Quaternion m_LiftRot;
        float m_Lift;
        /// <summary>The item's turn in the anchor's space, and its bounds centre in its own space.</summary>
        Quaternion m_Turn;
        Vector3 m_Centre;
        float m_Near;
        bool m_Lamp;
        /// <summary>The glint under the pointer (-1 for none) and how long it has been there.</summary>
        int m_Studied = -1;
        float m_StudiedFor;
        /// <summary>The last item put back, whose sigil is eased out after End.</summary>
        PawnItem m_Fading;

        public void Setup(Camera cam, ShopHud hud)
        {
            m_Cam = cam;
            m_Hud = hud;
        }

        public void Begin(PawnItem item, Transform anchor)
        {
            End();
            m_Item = item;
            m_Anchor = anchor;
            var t = item.transform;
            m_HomeParent = t.parent;
            m_HomePos = t.localPosition;
            m_HomeRot = t.localRotation;
            // Reparented keeping its world pose, so it turns up as it lay and glides from there.
            t.SetParent(anchor, true);
            m_LiftPos = t.localPosition;
            m_LiftRot = t.localRotation;
            m_Turn = m_LiftRot;
            m_Centre = item.LocalBounds().center;
            m_Lift = 0f;
            m_Near = 0f;
            m_Lamp = false;
            m_Studied = -1;
            m_StudiedFor = 0f;
            // A small warm lamp over the held item, lit while the lamp is on.
            if (!m_LampLight)
            {
                m_LampLight = new GameObject("InspectLamp").AddComponent<Light>();
                m_LampLight.type = LightType.Point;
                m_LampLight.range = 1.2f;
                m_LampLight.intensity = 1.6f;
                m_LampLight.color = new Color(1f, 0.85f, 0.6f);
            }
            m_LampLight.transform.SetParent(anchor, false);
            m_LampLight.transform.localPosition = new Vector3(0f, 0.2f, -0.15f);
            m_LampLight.enabled = false;
        }

        public void End()
        {
            if (m_LampLight) m_LampLight.enabled = false;
            if (!m_Item) { m_Item = null; return; }
            m_Item.ShowGlints(false, false);
            m_Item.transform.SetParent(m_HomeParent, false);
            m_Item.transform.localPosition = m_HomePos;
            m_Item.transform.localRotation = m_HomeRot;
            m_Fading = m_Item;
            m_Item = null;
        }

        void Update()
        {
            // The sigil eases at its own pace, so it is asked to fade each frame until it is gone.
            if (m_Fading && m_Fading != m_Item)
            {
                m_Fading.SetLampExposure(0f);
                if (m_Fading.SigilAlpha <= 0f) m_Fading = null;
            }
            if (!m_Item) return;

            if (Keys.Lamp) m_Lamp = !m_Lamp;
            if (Keys.Drag)
            {
                // Dragging right swings the near face right; dragging up tips it up.
                var d = Keys.MouseDelta;
                m_Turn = Quaternion.AngleAxis(-d.x * k_TurnPerPixel, Vector3.up) *
                         Quaternion.AngleAxis(d.y * k_TurnPerPixel, Vector3.right) * m_Turn;
            }
            // The same 0.1 dead band as Keys.Adjust: any larger scroll is one step.
            float s = Keys.Scroll;
            if (s > 0.1f) m_Near = Mathf.Min(k_NearMax, m_Near + k_NearStep);
            else if (s < -0.1f) m_Near = Mathf.Max(0f, m_Near - k_NearStep);

            // The bounds centre sits on the anchor, so the item turns about its own middle.
            var t = m_Item.transform;
            var pos = -(m_Turn * Vector3.Scale(t.localScale, m_Centre)) + Vector3.back * m_Near;
            m_Lift = Mathf.MoveTowards(m_Lift, 1f, Time.deltaTime / k_LiftSeconds);
            float k = Mathf.SmoothStep(0f, 1f, m_Lift);
            t.localPosition = Vector3.Lerp(m_LiftPos, pos, k);
            t.localRotation = Quaternion.Slerp(m_LiftRot, m_Turn, k);

            m_LampLight.enabled = m_Lamp;
            m_Item.SetLampExposure(m_Lamp ? 1f : 0f);
            // Lamp clues are the curse's sigil: they show once the sigil has come up under the lamp.
            bool lamp = m_Lamp && (!m_Item.Def.Cursed || m_Item.SigilAlpha > 0.5f);
            var pointer = Keys.MousePos;
            m_Item.ShowGlints(true, lamp);
            m_Item.FocusGlints(m_Cam, pointer, k_FocusRadius);
            if (m_Hud) m_Hud.Prompt("<b>Drag</b>  turn      <b>Scroll</b>  closer      <b>F</b>  lamp      <b>I</b>  done");

            // Nothing is found while the item is still gliding in.
            int under = m_Lift < 1f ? -1 : GlintUnder(pointer, lamp);
            if (under != m_Studied)
            {
                m_Studied = under;
                m_StudiedFor = 0f;
                return;
            }
            if (under < 0) return;
            m_StudiedFor += Time.deltaTime;
            if (m_StudiedFor < k_StudySeconds) return;

            m_Studied = -1;
            m_Item.Discover(under);
            if (m_Hud) m_Hud.Toast(m_Item.Def.Clues[under].Label, 3f);
            Discovered?.Invoke(under);
        }

        /// <summary>
        /// The unfound, showing glint nearest the pointer within k_FindRadius, or -1. A glint on
        /// the far side of the item (away from the camera past its centre) is hidden by the item
        /// itself and does not count: turn the item to bring it round.
        /// </summary>
        int GlintUnder(Vector2 pointer, bool lamp)
        {
            var clues = m_Item.Def.Clues;
            var centre = m_Item.transform.TransformPoint(m_Centre);
            var eye = m_Cam.transform.position;
            int best = -1;
            float bestDist = k_FindRadius;
            for (int i = 0; i < clues.Length; i++)
            {
                if (m_Item.Found.Contains(i) || (clues[i].NeedsLamp && !lamp)) continue;
                var w = m_Item.GlintWorld(i);
                if (Vector3.Dot(w - centre, eye - centre) < 0f) continue;
                var sp = m_Cam.WorldToScreenPoint(w);
                if (sp.z <= 0f) continue;
                float dist = Vector2.Distance(pointer, new Vector2(sp.x, sp.y));
                if (dist < bestDist)
                {
                    best = i;
                    bestDist = dist;
                }
            }
            return best;
        }
    }
}
