/*
 * Creates customer figures and animates them every frame. Build makes an empty object and calls
 * Make, which tries MakeRigged first and otherwise assembles primitive parts under a Body and a
 * Head transform; both paths use BuildHat for headwear. Callers steer a figure through the public
 * fields LookTarget, Walking and Talk, and through React and Give. A rigged figure is driven by an
 * Animator: Update passes the fields on as parameters, and LateUpdate then bends the spine, chest
 * and head on top of the animated pose and carries the hat along. A primitive figure is moved
 * entirely by Update, which rewrites the body, arms, head, mouth, brows and eyes from time-based
 * waves.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DorbeBex
{
    // Primitive customer. Parametrized so the crowd never repeats. Walks when Walking is set.
    public class Figurine : MonoBehaviour
    {
        /// <summary>
        /// World point the head turns towards. When it is null the primitive head returns to
        /// m_HeadRest, and the rigged head keeps its animated pose plus glances and reactions.
        /// </summary>
        public Transform LookTarget;
        /// <summary>
        /// Primitive figures bob and swing their arms while this is set; rigged figures get the
        /// Walk bool and a faster speed. It also stops the rigged head from tracking LookTarget or
        /// glancing.
        /// </summary>
        public bool Walking;
        /// <summary>
        /// Used as a weight on mouth, jaw and arm gestures. Above 0.5 it sets the Talk animator
        /// bool and halves the rigged glance chance.
        /// </summary>
        public float   Talk;
        /// <summary>
        /// Primitive-path transforms. Update relies on m_Body, m_Head and both arms existing
        /// whenever m_Rigged is false. On the rigged path only m_Body is set, to the kit instance.
        /// </summary>
        Transform m_Body, m_Head, m_ArmL, m_ArmR, m_EyeL, m_EyeR, m_Mouth, m_BrowL, m_BrowR;
        /// <summary>
        /// m_Seed offsets every time wave. m_BlinkT and m_ReactT run from 0 to 1 and start at 1,
        /// which means no blink or reaction is in progress.
        /// </summary>
        float     m_Seed, m_BlinkT = 1f, m_NextBlink, m_ReactT = 1f;
        /// <summary>
        /// Rest scale of the body, which Update multiplies for breathing each frame so the change
        /// never compounds.
        /// </summary>
        Vector3   m_BodyScale;
        /// <summary>
        /// Rest height of the head, so the bob and hop are added to a fixed base.
        /// </summary>
        float     m_HeadY;
        Reaction  m_React;
        /// <summary>
        /// Aim used when there is no LookTarget; Make sets it to identity.
        /// </summary>
        Quaternion m_HeadRest;
        /// <summary>
        /// Current glance offset in degrees, and the time at which it is next re-rolled.
        /// </summary>
        float      m_GlanceT, m_GlanceYaw, m_GlancePitch;
        /// <summary>
        /// Spine and chest bones of the rigged figure. Either may be null, and LateUpdate skips
        /// that effect then.
        /// </summary>
        Transform  m_Spine, m_Chest;

        /// <summary>
        /// True once MakeRigged has succeeded; Update and LateUpdate branch on it.
        /// </summary>
        bool        m_Rigged;
        Animator    m_Anim;
        /// <summary>
        /// Per-figure animator speed while standing, rolled in MakeRigged.
        /// </summary>
        float       m_Tempo = 1f;
        /// <summary>
        /// Head bone, and the hat root that LateUpdate moves to follow it.
        /// </summary>
        Transform   m_HeadBone, m_HatRoot;
        /// <summary>
        /// Hat pose stored in head-bone space, so applying it again after the head turns keeps the
        /// hat seated.
        /// </summary>
        Vector3     m_HatPos;
        Quaternion  m_HatRot;
        /// <summary>
        /// Smoothed look angles in degrees, eased towards the target in each LateUpdate.
        /// </summary>
        float       m_LookYaw, m_LookPitch;

        /// <summary>
        /// Skull width that the hat meshes are built for. A measured width divided by this gives
        /// the hat scale, for example 0.2 / 0.235 ≈ 0.85.
        /// </summary>
        const float HatHeadWidth = 0.235f;

        /// <summary>
        /// Restarts a reaction and replaces any that is still running. Setting m_ReactT to exactly
        /// 0 is the signal UpdateRigged waits for to fire its animator trigger once.
        /// </summary>
        public void React(Reaction r) { m_React = r; m_ReactT = 0f; }
        /// <summary>
        /// Only rigged figures have an Animator, so primitive figures ignore this.
        /// </summary>
        public void Give() { if (m_Anim) m_Anim.SetTrigger("Give"); }
        bool        m_WasTalking;

        /// <summary>
        /// The new object is created at the world origin with no parent, so the caller places it.
        /// </summary>
        public static Figurine Build(Look look, string name)
        {
            var go = new GameObject("Customer_" + name);
            var f  = go.AddComponent<Figurine>();
            f.Make(look);
            return f;
        }

        void Make(Look k)
        {
            // Random offset of up to 10 seconds, added to Time.time in every wave so that figures
            // do not sway in step.
            m_Seed = Random.value * 10f;

            // Rigged kit first. The primitives stay as fallback if the kit is missing.
            if (MakeRigged(k))
                return;

            // Height stretches the body vertically and girth stretches it sideways. Parts under
            // m_Body are authored for a unit figure and inherit that scale.
            float h = k.Height, g = k.Girth;

            var coatM = Mats.Lit(k.Coat, 0.3f);
            // Gold and silver trim passes 0.8 as the third argument, where every other colour
            // passes 0.
            var trimM = Mats.Lit(k.Trim, 0.55f, k.Trim == Mats.Gold || k.Trim == Mats.Silver ? 0.8f : 0f);
            var skinM = Mats.Lit(k.Skin, 0.45f);
            var hatM  = Mats.Lit(k.HatColor, 0.3f);
            var hairM = Mats.Lit(k.Hair, 0.3f);
            var inkM  = Mats.Lit(Mats.Ink, 0.6f);

            m_Body = new GameObject("Body").transform;
            m_Body.SetParent(transform, false);
            // Storing the scale in m_BodyScale gives Update a fixed base for breathing.
            m_Body.localScale = m_BodyScale = new Vector3(g, h, g);

            // -------- Torso: garment lathed from its silhouette --------
            MeshKit.Part(m_Body, "Coat", MeshKit.Lathe(k.Female ? "dress" : "coat",
                k.Female ? MeshKit.Smooth(new Vector2[] { new Vector2(0, 0), new Vector2(0.34f, 0), new Vector2(0.33f, 0.1f), new Vector2(0.27f, 0.45f), new Vector2(0.17f, 0.85f), new Vector2(0.15f, 1), new Vector2(0.2f, 1.2f), new Vector2(0.19f, 1.3f), new Vector2(0.07f, 1.37f), new Vector2(0, 1.38f) }, 5)
                         : MeshKit.Smooth(new Vector2[] { new Vector2(0, 0), new Vector2(0.2f, 0), new Vector2(0.21f, 0.12f), new Vector2(0.22f, 0.55f), new Vector2(0.26f, 0.85f), new Vector2(0.25f, 1.1f), new Vector2(0.24f, 1.25f), new Vector2(0.08f, 1.37f), new Vector2(0, 1.38f) }, 5),
                28), coatM, default, Vector3.one);
            // The sash radius follows the torso profile chosen above, so male and female figures
            // use separate ring meshes and waist heights.
            MeshKit.Part(m_Body, "Sash", MeshKit.Lathe(k.Female ? "sashF" : "sashM",
                k.Female ? new Vector2[] { new Vector2(0.178f, 0), new Vector2(0.168f, 0.05f) } : new Vector2[] { new Vector2(0.236f, 0), new Vector2(0.24f, 0.06f) }, 28),
                trimM, new Vector3(0, k.Female ? 0.82f : 0.8f, 0), Vector3.one);
            // The collar ring sits at 1.36, just under the 1.37 to 1.38 top of both torso
            // profiles.
            MeshKit.Part(m_Body, "Collar", MeshKit.Torus(0.085f, 0.025f), trimM, new Vector3(0, 1.36f, 0), Vector3.one);

            // Only male figures get a shirt front, cravat, buttons and shoes.
            if (!k.Female)
            {
                MeshKit.Part(m_Body, "Shirt", MeshKit.Cube, Mats.Lit(Mats.Cream, 0.3f),  new Vector3(0, 1.27f, 0.2f), new Vector3(0.12f, 0.14f, 0.03f), new Vector3(-12, 0, 45));
                // The cravat turns oxblood when the trim is already ink, so the two stay distinct.
                MeshKit.Part(m_Body, "Cravat", MeshKit.Sphere, Mats.Lit(k.Trim == Mats.Ink ? Mats.Oxblood : Mats.Ink, 0.4f), new Vector3(0, 1.3f, 0.225f), new Vector3(0.06f, 0.045f, 0.03f));
                // Buttons climb in 0.11 steps from 0.95. Their y scale is divided by h to undo the
                // body's vertical stretch, so with h = 1.2 each button is still 0.03 tall in the
                // figure's space.
                for (int i = 0; i < 3; i++)
                    MeshKit.Part(m_Body, "Button", MeshKit.Sphere, trimM, new Vector3(0, 0.95f + i * 0.11f, 0.245f), new Vector3(0.03f, 0.03f / h, 0.02f));
                // Shoes hang from the figure root rather than m_Body, so the body's bob, breathing
                // and sway leave them in place.
                MeshKit.Part(transform, "ShoeL", MeshKit.Sphere, inkM, new Vector3(-0.09f, 0.03f, 0.1f), new Vector3(0.1f, 0.06f, 0.18f));
                MeshKit.Part(transform, "ShoeR", MeshKit.Sphere, inkM, new Vector3( 0.09f, 0.03f, 0.1f), new Vector3(0.1f, 0.06f, 0.18f));
            }

            // The shawl and flowers are skipped under a veil.
            if (k.Female && k.Hat != Hat.Veil)
            {
                // Mantón de manila over the shoulders
                var mantonM = Mats.Cloth(Color.Lerp(k.Trim == Mats.Ink ? Mats.Oxblood : k.Trim, Mats.Cream, 0.15f), 0.35f);
                MeshKit.Part(m_Body, "Manton", MeshKit.Lathe("manton", MeshKit.Smooth(new Vector2[]
                    { new Vector2(0.24f, 0.78f), new Vector2(0.225f, 0.95f), new Vector2(0.205f, 1.15f), new Vector2(0.17f, 1.3f), new Vector2(0.09f, 1.37f) }, 4), 28, 120f, 420f),
                    mantonM, Vector3.zero, Vector3.one);
                // Seven flowers are spaced 40° apart starting at 130°, alternating cream and
                // ochre, with heights cycling through 1.02, 1.09 and 1.16.
                for (int i = 0; i < 7; i++)
                {
                    float a = (130f + i * 40f) * Mathf.Deg2Rad;
                    MeshKit.Part(m_Body, "Flower", MeshKit.Sphere,
                        Mats.Lit(i % 2 == 0 ? Mats.Cream : Mats.Ochre, 0.4f),
                        new Vector3(Mathf.Cos(a) * 0.218f, 1.02f + (i % 3) * 0.07f, Mathf.Sin(a) * 0.218f),
                        new Vector3(0.04f, 0.04f, 0.02f));
                }
            }

            // -------- Arms --------
            float shY = 1.28f * h;
            // Shoulders sit at 1.28 of the height, just outside the torso. With g = 1 that is 0.24
            // to each side.
            m_ArmL = Arm(transform, coatM, skinM, new Vector3(-0.21f * g - 0.03f, shY, 0), -1);
            m_ArmR = Arm(transform, coatM, skinM, new Vector3( 0.21f * g + 0.03f, shY, 0), +1);

            // -------- Head --------
            m_Head = new GameObject("Head").transform;
            m_Head.SetParent(transform, false);
            // 1.38 is the top of the torso profile, so the head rests on the scaled body with a
            // 0.02 gap. The value is kept in m_HeadY for Update.
            m_Head.localPosition = new Vector3(0, m_HeadY = 1.38f * h + 0.02f, 0);
            m_HeadRest = Quaternion.identity;
            // The head is parented to the figure, not to m_Body, so girth and height never distort
            // it.
            m_Head.localScale = Vector3.one * 1.14f;

            MeshKit.Part(m_Head, "Neck", MeshKit.Cylinder, skinM, new Vector3(0, 0.02f, 0), new Vector3(0.09f, 0.05f, 0.09f));
            MeshKit.Part(m_Head, "Skull", MeshKit.Sphere, skinM, new Vector3(0, 0.15f, 0), new Vector3(0.25f, 0.27f, 0.25f));
            MeshKit.Part(m_Head, "Nose", MeshKit.Sphere, skinM, new Vector3(0, 0.13f, 0.125f), new Vector3(0.055f, 0.065f, 0.08f), new Vector3(-10, 0, 0));
            MeshKit.Part(m_Head, "EarL", MeshKit.Sphere, skinM, new Vector3(-0.125f, 0.14f, 0), new Vector3(0.03f, 0.06f, 0.045f));
            MeshKit.Part(m_Head, "EarR", MeshKit.Sphere, skinM, new Vector3( 0.125f, 0.14f, 0), new Vector3(0.03f, 0.06f, 0.045f));

            m_EyeL = Eye(m_Head, new Vector3(-0.048f, 0.175f, 0.105f), inkM);
            m_EyeR = Eye(m_Head, new Vector3( 0.048f, 0.175f, 0.105f), inkM);

            // The patch sits just in front of the left eye, and that eye object is disabled.
            if (k.EyePatch)
            {
                MeshKit.Part(m_Head, "Patch", MeshKit.Sphere, inkM, new Vector3(-0.048f, 0.175f, 0.112f), new Vector3(0.05f, 0.045f, 0.02f));
                MeshKit.Part(m_Head, "Strap", MeshKit.Torus(0.128f, 0.004f), inkM, new Vector3(0, 0.19f, 0), Vector3.one, new Vector3(-8, 0, 12));
                m_EyeL.gameObject.SetActive(false);
            }

            // Update rewrites these same brow positions and angles every frame to raise and tilt
            // them.
            m_BrowL = MeshKit.Part(m_Head, "BrowL", MeshKit.Cube, hairM, new Vector3(-0.05f, 0.215f, 0.108f), new Vector3(0.045f, 0.011f, 0.012f), new Vector3(0, 0, -8)).transform;
            m_BrowR = MeshKit.Part(m_Head, "BrowR", MeshKit.Cube, hairM, new Vector3( 0.05f, 0.215f, 0.108f), new Vector3(0.045f, 0.011f, 0.012f), new Vector3(0, 0,  8)).transform;
            if (k.Mustache)
            {
                MeshKit.Part(m_Head, "MustL", MeshKit.Sphere, hairM, new Vector3(-0.03f, 0.095f, 0.12f), new Vector3(0.06f, 0.02f, 0.025f), new Vector3(0, 15, 12));
                MeshKit.Part(m_Head, "MustR", MeshKit.Sphere, hairM, new Vector3(0.03f, 0.095f, 0.12f), new Vector3(0.06f, 0.02f, 0.025f), new Vector3(0, -15, -12));
            }
            if (k.Beard)
                MeshKit.Part(m_Head, "Beard", MeshKit.Sphere, hairM, new Vector3(0, 0.055f, 0.07f), new Vector3(0.2f, 0.15f, 0.13f));

            // With a beard the mouth moves forward from 0.118 to 0.135, the front surface of the
            // beard sphere (0.07 + 0.13 / 2).
            m_Mouth = MeshKit.Part(m_Head, "Mouth", MeshKit.Sphere, Mats.Lit(new Color(0.28f, 0.06f, 0.06f), 0.5f),
                new Vector3(0, 0.075f, k.Beard ? 0.135f : 0.118f), new Vector3(0.042f, 0.01f, 0.02f)).transform;

            // zarzuela flush
            var cheekM = Mats.Lit(Color.Lerp(k.Skin, new Color(0.9f, 0.35f, 0.35f), 0.35f), 0.4f);
            // Cheeks blend the skin colour 35% of the way towards red.
            MeshKit.Part(m_Head, "CheekL", MeshKit.Sphere, cheekM, new Vector3(-0.075f, 0.115f, 0.088f), new Vector3(0.05f, 0.035f, 0.03f));
            MeshKit.Part(m_Head, "CheekR", MeshKit.Sphere, cheekM, new Vector3( 0.075f, 0.115f, 0.088f), new Vector3(0.05f, 0.035f, 0.03f));

            // withHair is true because the primitive head has no hair of its own, so BuildHat adds
            // hair for the hat types that show it.
            BuildHat(m_Head, k, hatM, hairM, withHair: true);

            // Shadows are switched on only after every part exists, so the hat parts are included.
            foreach (var r in GetComponentsInChildren<Renderer>())
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
        }

        /// <summary>
        /// Adds headwear for k.Hat under head. Positions are in the primitive head's units, and
        /// MakeRigged scales its hat root to match a measured skull. Passing withHair false leaves
        /// out the hair and bun, because the rigged figure wears kit hair. The female flower for
        /// Hat.None is added either way.
        /// </summary>
        static void BuildHat(Transform head, Look k, Material hatM, Material hair, bool withHair)
        {
            switch (k.Hat)
            {
                case Hat.None:
                    if (withHair)
                        MeshKit.Part(head, "Hair", MeshKit.Sphere, hair, new Vector3(0, 0.2f, -0.02f), new Vector3(0.27f, 0.22f, 0.26f));
                    if (k.Female)
                    {
                        if (withHair)
                            MeshKit.Part(head, "Bun", MeshKit.Sphere, hair, new Vector3(0, 0.2f, -0.14f), Vector3.one * 0.1f);
                        MeshKit.Part(head, "Flower", MeshKit.Sphere, Mats.Lit(Mats.Oxblood, 0.4f), new Vector3(0.1f, 0.25f, -0.07f), Vector3.one * 0.06f);
                    }
                    break;

                // Wide flat brim with a low crown; the band's radius is 0.005 larger than the
                // crown's, so it shows around it.
                case Hat.Cordobes:
                    MeshKit.Part(head, "Brim", MeshKit.Cylinder, hatM, new Vector3(0, 0.25f, 0), new Vector3(0.46f, 0.008f, 0.46f));
                    MeshKit.Part(head, "Crown", MeshKit.Cylinder, hatM, new Vector3(0, 0.3f, 0), new Vector3(0.22f, 0.05f, 0.22f));
                    MeshKit.Part(head, "Band", MeshKit.Cylinder, Mats.Lit(Mats.Ink, 0.35f), new Vector3(0, 0.27f, 0), new Vector3(0.225f, 0.012f, 0.225f));
                    break;

                case Hat.Bowler:
                    MeshKit.Part(head, "Brim", MeshKit.Cylinder, hatM, new Vector3(0, 0.245f, 0), new Vector3(0.32f, 0.006f, 0.32f));
                    MeshKit.Part(head, "Dome", MeshKit.Sphere, hatM, new Vector3(0, 0.27f, 0), new Vector3(0.24f, 0.2f, 0.24f));
                    break;

                case Hat.TopHat:
                    MeshKit.Part(head, "Brim", MeshKit.Cylinder, hatM, new Vector3(0, 0.25f, 0), new Vector3(0.34f, 0.006f, 0.34f));
                    MeshKit.Part(head, "Crown", MeshKit.Cylinder, hatM, new Vector3(0, 0.345f, 0), new Vector3(0.21f, 0.095f, 0.21f));
                    MeshKit.Part(head, "Band", MeshKit.Cylinder, Mats.Lit(Mats.Oxblood * 0.6f, 0.35f), new Vector3(0, 0.28f, 0), new Vector3(0.215f, 0.02f, 0.215f));
                    break;

                case Hat.Beret:
                    MeshKit.Part(head, "Beret", MeshKit.Sphere, hatM, new Vector3(0.015f, 0.27f, -0.01f), new Vector3(0.26f, 0.075f, 0.26f), new Vector3(0, 0, -8));
                    break;

                case Hat.Cap:
                    MeshKit.Part(head, "Cap", MeshKit.Cylinder, hatM, new Vector3(0, 0.27f, 0), new Vector3(0.25f, 0.035f, 0.25f));
                    MeshKit.Part(head, "Peak", MeshKit.Cube, Mats.Lit(Mats.Ink, 0.7f), new Vector3(0, 0.245f, 0.14f), new Vector3(0.16f, 0.01f, 0.08f), new Vector3(-10, 0, 0));
                    if (withHair)
                        MeshKit.Part(head, "Hair", MeshKit.Sphere, hair, new Vector3(0, 0.17f, -0.03f), new Vector3(0.26f, 0.2f, 0.24f));
                    break;

                case Hat.Bandana:
                    MeshKit.Part(head, "Bandana", MeshKit.Sphere, hatM, new Vector3(0, 0.22f, -0.01f), new Vector3(0.265f, 0.17f, 0.265f));
                    MeshKit.Part(head, "Knot", MeshKit.Sphere, hatM, new Vector3(0, 0.2f, -0.14f), new Vector3(0.06f, 0.05f, 0.06f));
                    break;

                // Coif and veil are both lathed shells; the veil's profile extends down to -0.34,
                // below the head.
                case Hat.Veil:
                    MeshKit.Part(head, "Coif", MeshKit.Lathe("coif", MeshKit.Smooth(new Vector2[] { new Vector2(0.14f, -0.02f), new Vector2(0.145f, 0.12f), new Vector2(0.13f, 0.24f), new Vector2(0.07f, 0.30f), new Vector2(0, 0.31f) }, 5), 28, 115f, 425f), Mats.Cloth(Mats.Cream, 0.3f), new Vector3(0, 0.02f, -0.005f), Vector3.one);
                    MeshKit.Part(head, "Veil", MeshKit.Lathe("veil", MeshKit.Smooth(new Vector2[] { new Vector2(0.20f, -0.34f), new Vector2(0.18f, -0.10f), new Vector2(0.165f, 0.12f), new Vector2(0.15f, 0.26f), new Vector2(0.08f, 0.33f), new Vector2(0, 0.34f) }, 5), 28, 130f, 410f), Mats.Cloth(k.HatColor, 0.25f), new Vector3(0, 0.01f, -0.015f), Vector3.one);
                    break;

                case Hat.Mantilla:
                    if (withHair)
                    {
                        MeshKit.Part(head, "Hair", MeshKit.Sphere, hair, new Vector3(0, 0.2f, -0.02f), new Vector3(0.27f, 0.22f, 0.26f));
                        MeshKit.Part(head, "Bun", MeshKit.Sphere, hair, new Vector3(0, 0.2f, -0.13f), Vector3.one * 0.1f);
                    }
                    // The comb is tipped back by 75° and placed behind the crown, above the bun.
                    MeshKit.Part(head, "Peineta", MeshKit.Lathe("peineta", new Vector2[] { new Vector2(0, 0), new Vector2(0.085f, 0), new Vector2(0.085f, 0.006f), new Vector2(0, 0.006f) }, 24, 0f, 180f), Mats.Cloth(Mats.Walnut * 0.45f, 0.8f), new Vector3(0, 0.27f, -0.08f), Vector3.one, new Vector3(-75, 0, 0));
                    MeshKit.Part(head, "Lace", MeshKit.Lathe("mantilla", MeshKit.Smooth(new Vector2[] { new Vector2(0.23f, -0.42f), new Vector2(0.205f, -0.15f), new Vector2(0.18f, 0.05f), new Vector2(0.15f, 0.24f), new Vector2(0.09f, 0.33f), new Vector2(0, 0.355f) }, 5), 28, 150f, 390f), Mats.Cloth(k.HatColor, 0.2f), new Vector3(0, 0.02f, -0.05f), Vector3.one);
                    break;
            }
        }

        // ------------------------------------------------------------------
        // Rigged character kit path
        // ------------------------------------------------------------------

        static readonly Dictionary<string, Material> s_KitMats = new Dictionary<string, Material>();
        /// <summary>
        /// Loads kit materials from Resources under Characters/ and shares them across all figures.
        /// A cached entry that is null or destroyed fails the check and is loaded again, so a
        /// missing material is looked up again on every call.
        /// </summary>
        static Material KitMat(string name)
        {
            if (s_KitMats.TryGetValue(name, out var m) && m) return m;
            m = Resources.Load<Material>("Characters/" + name);
            s_KitMats[name] = m;
            return m;
        }

        /// <summary>
        /// Depth-first search that checks t itself first and returns the first transform with the
        /// given name, or null if none matches.
        /// </summary>
        static Transform FindDeep(Transform t, string name)
        {
            if (t.name == name) return t;
            foreach (Transform c in t)
            {
                var f = FindDeep(c, name);
                if (f) return f;
            }
            return null;
        }

        // Re-point a SkinnedMeshRenderer at another armature. The bones are named
        // the same in both skeletons, so a name search is enough.
        static void Rebind(SkinnedMeshRenderer smr, Transform skeleton, Transform parent)
        {
            // Each bone slot is replaced by the bone of the same name under skeleton. Empty slots
            // stay empty, and a name that skeleton lacks leaves that slot null. The array is
            // assigned back so the renderer takes the new bones. The renderer is then reparented
            // in local space.
            var bones = smr.bones;
            for (int i = 0; i < bones.Length; i++)
                if (bones[i]) bones[i] = FindDeep(skeleton, bones[i].name);
            smr.bones = bones;
            if (smr.rootBone) smr.rootBone = FindDeep(skeleton, smr.rootBone.name);
            smr.transform.SetParent(parent, false);
        }

        // The kit's head part is the entire head in one skinned mesh. Keep only the
        // triangles anchored to Head and neck_01 so our own hat can sit on the skull.
        // Cached per source mesh, because every customer of the same sex shares it.
        static readonly Dictionary<Mesh, Mesh> s_HeadOnly = new Dictionary<Mesh, Mesh>();
        /// <summary>
        /// Returns a copy of full that keeps only the head and neck triangles, and caches it
        /// against full.
        /// </summary>
        static Mesh HeadOnly(Mesh full, Transform[] bones)
        {
            // A destroyed cached copy fails the check and is rebuilt. A mesh whose data is not
            // readable cannot be cut, so the full head is returned and nothing is cached.
            if (s_HeadOnly.TryGetValue(full, out var m) && m) return m;
            if (!full.isReadable) return full;

            // keep is indexed like smr.bones and marks the Head and neck_01 bones.
            var keep = new bool[bones.Length];
            for (int i = 0; i < bones.Length; i++)
                keep[i] = bones[i] && (bones[i].name == "Head" || bones[i].name == "neck_01");

            var weights = full.boneWeights;
            // A vertex counts as head when its first bone weight goes to a kept bone with more
            // than half the influence.
            bool HeadVert(int v)
            {
                var w = weights[v];
                return keep[w.boneIndex0] && w.weight0 > 0.5f;
            }

            var tris = full.triangles;
            var kept = new List<int>();
            // A triangle is kept if any one corner is a head vertex, so triangles that straddle
            // the neck edge survive whole.
            for (int t = 0; t < tris.Length; t += 3)
                if (HeadVert(tris[t]) || HeadVert(tris[t + 1]) || HeadVert(tris[t + 2]))
                { kept.Add(tris[t]); kept.Add(tris[t + 1]); kept.Add(tris[t + 2]); }

            // The copy keeps all vertices, weights and bind poses; only the index data is
            // replaced, folded into a single submesh.
            var o = Object.Instantiate(full);
            o.name = full.name + "_Head";
            o.subMeshCount = 1;
            o.SetTriangles(kept, 0);
            s_HeadOnly[full] = o;
            return o;
        }

        /// <summary>
        /// Builds the figure from the kit, or returns false having created nothing when the kit or
        /// its male peasant prefab is missing. The order of steps matters: first the body and
        /// skeleton, then head and hair rebound onto that skeleton, then an animator rebind and a
        /// zero-length update so the pose is current before the crown is measured and the hat is
        /// placed.
        /// </summary>
        bool MakeRigged(Look k)
        {
            var kit = CharacterKit.Get();
            if (!kit || !kit.MalePeasant) return false;

            // A bareheaded bearded man uses the ranger body with its hood shown. An eye patch also
            // selects the ranger body, but its hood is hidden below.
            bool rangerShape = !k.Female && k.Hat == Hat.None && k.Beard;
            bool hooded      = !k.Female && (rangerShape || k.EyePatch);

            // ---------------- body ----------------
            var prefab = k.Female ? kit.FemalePeasant : hooded ? kit.MaleRanger : kit.MalePeasant;
            var body = Object.Instantiate(prefab, transform);
            body.name = "Body";
            // The body takes 0.96 of the look's height as a uniform scale.
            body.transform.localScale = Vector3.one * (k.Height * 0.96f);
            m_Body = body.transform;

            // Bones are searched under the armature node named root, or under the whole body if
            // that node is absent.
            var skel = FindDeep(m_Body, "root") ?? m_Body;
            m_Anim = body.GetComponent<Animator>();
            if (m_Anim == null) m_Anim = body.AddComponent<Animator>();
            m_Anim.runtimeAnimatorController = kit.Controller;
            m_Anim.avatar = k.Female ? kit.FemaleAvatar : kit.MaleAvatar;
            // Root motion is off, so the figure stays where its owner puts it; AlwaysAnimate keeps
            // posing it while off-screen.
            m_Anim.applyRootMotion = false;
            m_Anim.cullingMode = AnimatorCullingMode.AlwaysAnimate;

            // tune is 0 or 1 and picks the A or B material variant. Abs removes a negative
            // remainder: a sum of -3 gives -3 % 2 = -1, so tune is 1.
            int tune = Mathf.Abs((k.Coat.GetHashCode() + k.Hat.GetHashCode()) % 2);

            // Tint over the kit palette rather than replacing it, so the folds survive.
            var mpb = new MaterialPropertyBlock();
            // Example: a coat of (0.2, 0.1, 0.1) becomes (0.48, 0.29, 0.29), and 35% of the way
            // from white to that is about (0.82, 0.75, 0.75).
            mpb.SetColor("_BaseColor", Color.Lerp(Color.white, k.Coat * 1.9f + new Color(0.1f,0.1f,0.1f), 0.35f));

            var parts = new List<SkinnedMeshRenderer>();   // head + hair that ride the head, for measuring the crown
            foreach (var smr in body.GetComponentsInChildren<SkinnedMeshRenderer>())
            {
                // Hoods are hidden on every body except the bareheaded bearded ranger.
                if (smr.name.Contains("Hood") && !rangerShape) { smr.enabled = false; continue; }
                var mats = smr.sharedMaterials;
                for (int i = 0; i < mats.Length; i++)
                {
                    // Material slots are matched by substrings of the material name. An empty slot
                    // gets an empty name and is left as it is.
                    string n = mats[i] ? mats[i].name : "";
                    if (n.Contains("Peasant"))   mats[i] = KitMat(tune == 0 ? "Peasant_A" : "Peasant_B");
                    else if (n.Contains("Ranger")) mats[i] = KitMat(tune == 0 ? "Ranger_A"   : "Ranger_B");
                    else if (n.Contains("Regular_Male"))   mats[i] = KitMat("Arms_Male");
                    else if (n.Contains("Regular_Female")) mats[i] = KitMat("Arms_Female");
                }
                smr.sharedMaterials = mats;
                // Renderers whose names contain Arms are left without the coat tint.
                if (!smr.name.Contains("Arms")) smr.SetPropertyBlock(mpb);
                // Bounds keep following the animated pose even when the renderer is off-screen.
                smr.updateWhenOffscreen = true;
            }

            // ---------------- head + hair ----------------
            bool dark = k.Skin == Mats.Skin3 || k.Skin == Mats.Skin2;
            // The head prefab is instantiated only to borrow its renderers. Each one is moved onto
            // this figure's skeleton, and the emptied instance is then destroyed.
            var headInst = Object.Instantiate(k.Female ? kit.FemaleHead : kit.MaleHead);
            foreach (var smr in headInst.GetComponentsInChildren<SkinnedMeshRenderer>())
            {
                // The Super renderer is the full head mesh. It is cut down to skull and neck and
                // given the light or dark skin material for the figure's sex.
                if (smr.name.StartsWith("Super", System.StringComparison.OrdinalIgnoreCase))
                {
                    smr.sharedMesh = HeadOnly(smr.sharedMesh, smr.bones);
                    smr.sharedMaterial = KitMat((k.Female ? "Skin_Female_" : "Skin_Male_") + (dark ? "Dark" : "Light"));
                }
                else if (smr.name.StartsWith("Eyes"))
                    smr.sharedMaterial = KitMat("Eyes");
                else
                    smr.sharedMaterial = KitMat(smr.name.Contains("Female") || k.Female ? "Hair_2" : "Hair_1");
                // Rebind reparents the renderer under m_Body before headInst is destroyed, so it
                // does not go with it.
                Rebind(smr, skel, m_Body);
                smr.updateWhenOffscreen = true;
                // Eyes are left out of the crown measurement.
                if (!smr.name.StartsWith("Eyes"))
                    parts.Add(smr);
            }
            Object.Destroy(headInst);

            // Hair pieces, by index into the kit's hair list.
            var hairIdx = new List<int>();
            // Female: index 1 under a hat, 4 bareheaded or with a mantilla, none under a veil.
            // Male: 0 for a beard, plus 5 bareheaded or 2 under a hat, except for the ranger
            // shape, which shows its hood instead.
            if (k.Female)
            { if (k.Hat != Hat.Veil) hairIdx.Add(k.Hat == Hat.None || k.Hat == Hat.Mantilla ? 4 : 1); }
            else
            {
                if (k.Beard) hairIdx.Add(0);
                if (!rangerShape) hairIdx.Add(k.Hat == Hat.None ? 5 : 2);
            }
            // The hair tint is 75% of the way from white to the look's hair colour.
            var hairTint = new MaterialPropertyBlock();
            hairTint.SetColor("_BaseColor", Color.Lerp(Color.white, k.Hair, 0.75f));
            // Indices beyond the kit's hair list, and empty entries, are skipped.
            foreach (var hi in hairIdx)
                if (kit.Hair != null && hi < kit.Hair.Length && kit.Hair[hi])
                {
                    var h = Object.Instantiate(kit.Hair[hi]);
                    foreach (var smr in h.GetComponentsInChildren<SkinnedMeshRenderer>())
                    {
                        smr.sharedMaterial = KitMat(hi == 1 || hi == 4 ? "Hair_2" : "Hair_1");
                        smr.SetPropertyBlock(hairTint);
                        Rebind(smr, skel, m_Body);
                        if (hi != 0) parts.Add(smr); // beard rides the jaw
                    }
                    Object.Destroy(h);
                }

            // Rebind makes the Animator pick up the bones and renderers attached above, and
            // Update(0) writes a first pose so the head bone's position is valid for measuring.
            m_Anim.Rebind();
            m_Anim.Update(0f);

            // The humanoid lookup comes first, with a fallback to the bone named Head. Without a
            // head bone no hat is fitted, and LateUpdate does nothing.
            m_HeadBone = m_Anim.GetBoneTransform(HumanBodyBones.Head) ?? FindDeep(skel, "Head");
            if (m_HeadBone)
            {
                // Fit the hat straight from the meshes: measure the crown, scale the hat
                // to its width, then keep the hat's offset in head-bone space. If the
                // measurement fails, fall back to a seat just below the head bone.
                var hatFit = new GameObject("HatRoot").transform;
                // HatRoot is parented to the figure, not the bone; LateUpdate carries it with the
                // bone every frame.
                hatFit.SetParent(transform, false);
                hatFit.rotation = transform.rotation;
                // Fallback seat: 0.05 × height below the head bone and 0.005 back.
                var seat = m_HeadBone.position
                         + transform.up      * (-0.05f * k.Height)
                         + transform.forward * (-0.005f);
                float s   = 0.72f * k.Height;
                if (MeasureCrown(parts, m_HeadBone.position, out var crown, out float width))
                {
                    // Example: a measured width of 0.2 gives s = 0.2 / 0.235 ≈ 0.85, and a top hat
                    // then sits 0.262 × 0.85 ≈ 0.22 below the crown. The clamp keeps s between 0.5
                    // and 1.2.
                    s = Mathf.Clamp(width / HatHeadWidth, 0.5f, 1.2f);
                    hatFit.position = crown - transform.up * HatSeat(k.Hat) * s;
                }
                else hatFit.position = seat;
                hatFit.localScale = Vector3.one * s;
                m_HatRoot = hatFit;
                // Both offsets are taken after positioning, in head-bone space, so LateUpdate can
                // rebuild the same seat after any head turn.
                m_HatPos = Quaternion.Inverse(m_HeadBone.rotation) * (hatFit.position - m_HeadBone.position);
                m_HatRot = Quaternion.Inverse(m_HeadBone.rotation) * hatFit.rotation;

                var hatM  = Mats.Lit(k.HatColor, 0.3f);
                var hairM = Mats.Lit(k.Hair, 0.3f);
                // withHair is false because the kit supplies the hair; with no hat, nothing is
                // built here.
                if (k.Hat != Hat.None) BuildHat(hatFit, k, hatM, hairM, withHair: false);

                if (k.EyePatch)
                {
                    var face = new GameObject("Face").transform;
                    face.SetParent(hatFit, false);
                    // The patch is placed from the fallback seat, not from the measured crown.
                    face.position = seat;
                    // Dividing by s cancels the hat root's scale. With height 1 and s = 0.85 the
                    // local scale is about 0.85, so the world scale is 0.72, the same as the
                    // fallback.
                    face.localScale = Vector3.one * (0.72f * k.Height / s);
                    var inkM = Mats.Lit(Mats.Ink, 0.6f);
                    MeshKit.Part(face, "Patch", MeshKit.Sphere, inkM, new Vector3(-0.045f, 0.17f, 0.175f), new Vector3(0.05f, 0.045f, 0.02f));
                    MeshKit.Part(face, "Strap", MeshKit.Torus(0.165f, 0.005f), inkM, new Vector3(0f, 0.19f, 0.02f), Vector3.one, new Vector3(-8f, 0f, 12f));
                }
            }

            foreach (var r in GetComponentsInChildren<Renderer>())
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;

            // Starts the default state at a random point in its clip. The tempo then varies the
            // standing speed by up to 12% either way.
            m_Anim.Play(0, 0, Random.value);
            m_Tempo = Random.Range(0.88f, 1.12f);
            m_Spine = m_Anim.GetBoneTransform(HumanBodyBones.Spine);
            // Chest falls back to UpperChest when the avatar has no Chest bone.
            m_Chest = m_Anim.GetBoneTransform(HumanBodyBones.Chest) ?? m_Anim.GetBoneTransform(HumanBodyBones.UpperChest);
            m_Rigged = true;
            return true;
        }

        // How far below the crown the hat's origin sits, in hat units. It does not
        // depend on the customer's height because the hat and the head scale together.
        static float HatSeat(Hat h)
        {
            // Veil, mantilla and no hat share the default of 0.310.
            switch (h)
            {
                case Hat.TopHat:  return 0.262f;
                case Hat.Bowler:  return 0.295f;
                case Hat.Cordobes: return 0.278f;
                case Hat.Cap:     return 0.265f;
                case Hat.Beret:   return 0.290f;
                case Hat.Bandana: return 0.295f;
                default:          return 0.310f;
            }
        }

        // Top of the head parts in world space, and the width of the skull just below it.
        bool MeasureCrown(List<SkinnedMeshRenderer> parts, Vector3 headPos,
                          out Vector3 crown, out float width)
        {
            // On false, crown stays at the head bone and width stays at 0, and the caller uses its
            // fallback seat. Heights and spans are measured in world units along the figure's own
            // up, right and forward axes.
            crown = headPos; width = 0f;
            var up = transform.up; var right = transform.right; var fwd = transform.forward;
            var pts = new List<Vector3>();                 // every part that rides the head
            var skull = new List<Vector3>();               // the skull mesh only
            // One scratch mesh is reused for every bake and destroyed at the end.
            var m = new Mesh();
            foreach (var r in parts)
            {
                if (!r || !r.sharedMesh) continue;
                // BakeMesh captures the current skinned pose, and the matrix places it using the
                // renderer's position and rotation at unit scale.
                r.BakeMesh(m);
                var wv = Matrix4x4.TRS(r.transform.position, r.transform.rotation, Vector3.one);
                foreach (var v in m.vertices)
                {
                    var p = wv.MultiplyPoint3x4(v);
                    var rel = p - headPos;
                    if (Vector3.Dot(rel, up) <= -0.05f) continue;   // ignore the shoulders and the nape
                    // Only vertices within the head's own radius.
                    var lat = new Vector2(Vector3.Dot(rel, right), Vector3.Dot(rel, fwd));
                    if (lat.magnitude >= 0.25f) continue;
                    pts.Add(p);
                    // Only the Super renderer's points feed the width; hair only raises the top.
                    if (r.name.StartsWith("Super"))
                        skull.Add(p);
                }
            }
            Object.Destroy(m);
            // Fewer than 20 points means the head parts are not where they are expected to be.
            if (pts.Count < 20) return false;

            float top = float.MinValue;
            // top is the highest point of head or hair above the head bone.
            foreach (var p in pts) top = Mathf.Max(top, Vector3.Dot(p - headPos, up));
            // Span of the skull in a band just below the top.
            float lo = float.MaxValue, hi = float.MinValue, side = float.MaxValue, deep = float.MinValue;
            int n = 0;
            foreach (var p in skull)
            {
                var t = p - headPos;
                float h = Vector3.Dot(t, up);
                // The band runs from 0.09 to 0.03 below the top; with top = 0.20 it takes skull
                // points between 0.11 and 0.17.
                if (h < top - 0.09f || h > top - 0.030f) continue;
                float dr = Vector3.Dot(t, right), df = Vector3.Dot(t, fwd);
                lo = Mathf.Min(lo, dr); hi = Mathf.Max(hi, dr);
                side = Mathf.Min(side, df); deep = Mathf.Max(deep, df);
                n++;
            }
            // At least 10 skull points must fall inside the band.
            if (n < 10) return false;
            // Take the larger of the side-to-side and front-to-back spans.
            width = Mathf.Max(hi - lo, (deep - side) * 0.95f);
            // crown sits at the top height, centred over the band both side to side and front to
            // back.
            crown = headPos + up * top + right * ((lo + hi) * 0.5f) + fwd * ((side + deep) * 0.5f);

            CrownDebug = $"top={top:F3} w={hi-lo:F3} d={deep-side:F3} n={pts.Count}";
            return true;
        }

        /// <summary>
        /// Holds the summary that MeasureCrown writes after a successful measurement.
        /// </summary>
        public string CrownDebug;

        // Runs after the Animator has written the pose, so the clips do not drag the head
        // back. The head eases towards LookTarget; the slow sway and perlin drift keep
        // a still head from reading as a photograph.
        void LateUpdate()
        {
            // Primitive figures are animated in Update instead.
            if (!m_Rigged || !m_HeadBone) return;
            float yaw = 0f, pitch = 0f;
            // While walking the head follows the walk clip, with only glance and reaction offsets
            // added.
            if (LookTarget && !Walking)
            {
                var lp = transform.InverseTransformDirection(LookTarget.position - m_HeadBone.position);
                // Angles are taken in the figure's local frame, up to 55° of yaw and 20° of pitch.
                // Pitch is negated because a positive turn about the right axis tips the head
                // down.
                yaw   = Mathf.Clamp( Mathf.Atan2(lp.x, lp.z) * Mathf.Rad2Deg, -55f, 55f);
                pitch = Mathf.Clamp(-Mathf.Atan2(lp.y, new Vector2(lp.x, lp.z).magnitude) * Mathf.Rad2Deg, -20f, 20f);
            }
            // Every few seconds, sometimes glance away for a while.
            if (Time.time > m_GlanceT)
            {
                m_GlanceT = Time.time + Random.Range(2.5f, 6f);
                // A glance happens with a probability of 0.3, or 0.15 while talking, and never
                // while walking. It looks down by 6° to 14° with up to 10° of yaw; otherwise both
                // offsets go back to 0.
                bool glance = !Walking && Random.value < (Talk > 0.5f ? 0.15f : 0.3f);
                m_GlanceYaw   = glance ? Random.Range(-10f, 10f) : 0f;
                m_GlancePitch = glance ? Random.Range(6f, 14f)   : 0f;
            }
            yaw   += m_GlanceYaw;
            pitch += m_GlancePitch;
            // Easing by deltaTime × 4 closes about 7% of the gap per frame at 60 fps.
            m_LookYaw   = Mathf.Lerp(m_LookYaw,   yaw,   Time.deltaTime * 4f);
            m_LookPitch = Mathf.Lerp(m_LookPitch, pitch, Time.deltaTime * 4f);

            float t = Time.time + m_Seed;
            float add = 0f, noddy = 0f;
            // Reactions fade out with w = 1 − m_ReactT.
            if (m_ReactT < 1f)
            {
                float w = 1f - m_ReactT;
                // Two nod cycles of up to 9° over the life of the reaction.
                if (m_React == Reaction.Nod || m_React == Reaction.Happy) add = Mathf.Sin(m_ReactT * Mathf.PI * 4f) * 9f * w;
                if (m_React == Reaction.Caught)     { pitch += 22f * Mathf.Min(1f, m_ReactT * 6f) * w;
                    // Caught pulls the smoothed yaw towards 25°, most strongly early in the
                    // reaction.
                    m_LookYaw = Mathf.Lerp(m_LookYaw, 25f, Time.deltaTime * 3f * w); }
                // Huff shakes the head sideways by up to 14°, starting once the reaction passes
                // 0.35.
                if (m_React == Reaction.Huff && m_ReactT > 0.35f) noddy = Mathf.Sin(m_ReactT * Mathf.PI * 6f) * 14f * w;
            }
            // Perlin noise jitters the head pitch by up to 5° times Talk.
            float jaw = Talk * (Mathf.PerlinNoise(t * 2.3f, 0f) - 0.5f) * 10f;

            // The Animator rewrites these bones every frame, so multiplying onto the current
            // rotation adds the offset once instead of accumulating it.
            if (m_Spine && !Walking)
            {
                var sway = Quaternion.AngleAxis(Mathf.Sin(t * 0.45f) * 2.2f, transform.forward)
                         * Quaternion.AngleAxis(Mathf.Sin(t * 0.31f) * 1.5f, transform.up);
                m_Spine.rotation = sway * m_Spine.rotation;
            }
            // Breathing rocks the chest by ±1.2° about the figure's right axis, also while
            // walking.
            if (m_Chest)
                m_Chest.rotation = Quaternion.AngleAxis(Mathf.Sin(t * 1.7f) * 1.2f, transform.right) * m_Chest.rotation;

            // The head takes 80% of the look angle, plus the reaction and jaw offsets, on top of
            // the animated pose.
            m_HeadBone.rotation = Quaternion.AngleAxis(m_LookYaw * 0.8f + noddy, transform.up)
                                * Quaternion.AngleAxis(m_LookPitch * 0.8f + add + jaw, transform.right) * m_HeadBone.rotation;

            // This runs after the head has turned, so the hat follows this frame's pose.
            if (m_HatRoot)
                m_HatRoot.SetPositionAndRotation(m_HeadBone.position + m_HeadBone.rotation * m_HatPos,
                                                 m_HeadBone.rotation * m_HatRot);
        }

        // Animator parameters, and the reaction trigger fired once per reaction.
        void UpdateRigged()
        {
            // Update calls this instead of the primitive animation, so it runs before LateUpdate
            // in the same frame.
            if (!m_Anim) return;
            m_Anim.SetBool("Walk", Walking);
            // Walking always plays at 1.4; standing uses the figure's own tempo.
            m_Anim.speed = Walking ? 1.4f : m_Tempo;
            bool talk = Talk > 0.5f;
            m_Anim.SetBool("Talk", talk);

            // m_ReactT is exactly 0 only straight after React, so each reaction fires one trigger
            // at most. Nod has no trigger and relies on the head motion in LateUpdate.
            if (m_ReactT == 0f)
            {
                if      (m_React == Reaction.Happy)                       m_Anim.SetTrigger("Happy");
                else if (m_React == Reaction.Recoil || m_React == Reaction.Caught) m_Anim.SetTrigger("Recoil");
                else if (m_React == Reaction.Huff)                       m_Anim.SetTrigger("Offended");
                // Moving off zero stops the trigger from firing again even if no time passes
                // before the next call.
                m_ReactT = 0.001f;
            }
            // At 0.9 per second a rigged reaction lasts about 1.1 seconds.
            m_ReactT = Mathf.Min(1f, m_ReactT + Time.deltaTime * 0.9f);
        }

        /// <summary>
        /// Builds a pivot at the shoulder with the sleeve and hand hanging below it, so rotating
        /// the pivot swings the whole arm. side is -1 for the left arm and +1 for the right,
        /// mirroring the roll.
        /// </summary>
        static Transform Arm(Transform p, Material coat, Material skin, Vector3 shoulder, int side)
        {
            var a = new GameObject(side < 0 ? "ArmL" : "ArmR").transform;
            a.SetParent(p, false);
            a.localPosition = shoulder;
            a.localEulerAngles = new Vector3(-12, 0, side * 8);
            MeshKit.Part(a, "Sleeve", MeshKit.Capsule, coat, new Vector3(0, -0.26f, 0), new Vector3(0.12f, 0.27f, 0.12f));
            MeshKit.Part(a, "Hand",   MeshKit.Sphere,  skin, new Vector3(0, -0.56f, 0.01f), new Vector3(0.085f, 0.1f, 0.085f));
            return a;
        }

        static Transform Eye(Transform head, Vector3 pos, Material ink)
        {
            // Update changes the scale of the returned eye white to blink. The pupil is its child,
            // so it squashes with it, and the pupil's offsets are in the eye's scaled space.
            var eye = MeshKit.Part(head, "Eye", MeshKit.Sphere, Mats.Lit(Color.white, 0.9f), pos, new Vector3(0.045f, 0.05f, 0.03f));
            MeshKit.Part(eye.transform, "Pupil", MeshKit.Sphere, ink, new Vector3(0, -0.05f, 0.42f), new Vector3(0.55f, 0.6f, 0.4f));
            return eye.transform;
        }

        void Update()
        {
            // Rigged figures only set animator parameters here; LateUpdate moves their bones.
            if (m_Rigged) { UpdateRigged(); return; }

            float t = Time.time + m_Seed;
            // breath is ±0.012, so the body widens by ±0.6% and lengthens by ±0.36% around
            // m_BodyScale.
            float breath = Mathf.Sin(t * 1.6f) * 0.012f;
            // Walking bobs the body up to 0.05 twice per swing cycle, because |sin| repeats every
            // half period.
            float step = Walking ? Mathf.Abs(Mathf.Sin(t * 7f)) * 0.05f : 0f;
            m_Body.localPosition = new Vector3(0, step, 0);
            m_Body.localScale = new Vector3(m_BodyScale.x * (1f + breath * 0.5f), m_BodyScale.y * (1f + breath * 0.3f), m_BodyScale.z * (1f + breath * 0.5f));

            // Sway is a side roll: ±4° and fast while walking, ±1.5° and slow while standing.
            float sway = Walking ? Mathf.Sin(t * 7f) * 4: Mathf.Sin(t * 0.7f) * 1.5f;

            // Primitive reactions advance 1.6 per second, so they last 0.625 seconds.
            m_ReactT = Mathf.Min(1f, m_ReactT + Time.deltaTime * 1.6f);
            // r rises and falls once and is damped towards the end. At m_ReactT = 0.5 it is 0.75,
            // giving a 3.75° nod, or a 6.75° recoil with a 0.09 backward shift.
            float r = Mathf.Sin(m_ReactT * Mathf.PI) * (1f - m_ReactT * 0.5f);
            float nod = 0f, huff = 0f, hop = 0f;
            if (m_ReactT < 1f)
            {
                if (m_React == Reaction.Nod)     nod = r * 5f;
                if (m_React == Reaction.Recoil) { nod = -r * 9f; huff = r * 0.12f; }
                if (m_React == Reaction.Huff)    nod = -r * 4f;
                // Happy gives three hops that fade out.
                if (m_React == Reaction.Happy)   hop = Mathf.Abs(Mathf.Sin(m_ReactT * Mathf.PI * 3f)) * 0.07f * (1f - m_ReactT);
            }

            m_Body.localRotation = Quaternion.Euler(nod, 0f, sway);
            // Hop and huff are added on top of the step bob set above.
            m_Body.localPosition += new Vector3(0, hop, -huff);

            float armL = Walking ? Mathf.Sin(t * 7f) * 25f : 0f;
            float armR = -armL;
            // Talking lifts the right arm: with Talk at 1, the x angle moves between −37° and −13°
            // around the rest pose.
            float chat = Talk * (Mathf.Sin(t * 5f) * 12f - 25f);
            // Arms swing in opposition while walking. When standing, the left arm rolls 2°
            // further.
            m_ArmL.localRotation = Quaternion.Euler(-12 + armL, 0f, -8 - (Walking ? 0 : 2));
            m_ArmR.localRotation = Quaternion.Euler(-12 + armR + chat, 0f, 8 + Talk * 10f);

            // The head is not a child of m_Body, so it repeats the body's bob, hop and huff to
            // stay on top of it.
            m_Head.localPosition = new Vector3(0, m_HeadY + step + hop, -huff);
            Quaternion aim = m_HeadRest;
            if (LookTarget)
            {
                Vector3 dl = transform.InverseTransformDirection(LookTarget.position - m_Head.position);
                // Euler angles come back in 0..360. DeltaAngle maps them to −180..180 before yaw
                // is clamped to 60° and pitch to 25°.
                var want = Quaternion.LookRotation(dl.normalized);
                var eu = want.eulerAngles;
                float yaw = Mathf.Clamp(Mathf.DeltaAngle(0, eu.y), -60f, 60f);
                aim = Quaternion.Euler(Mathf.Clamp(Mathf.DeltaAngle(0, eu.x), -25f, 25f), yaw, 0);
            }
            float jaw = Talk * Mathf.Sin(t * 9f) * 4f;                           // nods while talking
            // Slerp by deltaTime × 4 eases the head towards the aim, adding a talking nod and a
            // slow ±3° roll.
            m_Head.localRotation = Quaternion.Slerp(m_Head.localRotation, aim * Quaternion.Euler(jaw, 0, Mathf.Sin(t * 0.9f) * 3f), Time.deltaTime * 4f);

            if (m_Mouth)
            {
                // The closed height is 0.010; talking opens the mouth up to 0.038 using two
                // beating sines.
                float open = Talk > 0f ? 0.010f + Mathf.Abs(Mathf.Sin(t * 13f) * Mathf.Sin(t * 5.3f)) * 0.028f : 0.010f;
                m_Mouth.localScale = new Vector3(0.042f, Mathf.Lerp(m_Mouth.localScale.y, open, Time.deltaTime * 20f), 0.02f);
            }

            // Brows exist only on the primitive head.
            if (m_BrowL)
            {
                float brow = 0f, scrunch = 0f;
                if (m_ReactT < 1f)
                {
                    if ((m_React == Reaction.Happy || m_React == Reaction.Nod)) brow = 0.012f * (1f - m_ReactT);
                    // Recoil and Huff lower the brows by 0.006 and roll them up to 18° further,
                    // easing to 9° as the reaction ends.
                    if ((m_React == Reaction.Recoil || m_React == Reaction.Huff)) { brow = -0.006f; scrunch = 18f * (1f - m_ReactT * 0.5f); }
                }
                m_BrowL.localPosition = new Vector3(-0.05f, 0.215f + brow, 0.108f);
                m_BrowL.localEulerAngles = new Vector3(0, 0, -8 - scrunch);
                m_BrowR.localPosition = new Vector3( 0.05f, 0.215f + brow, 0.108f);
                m_BrowR.localEulerAngles = new Vector3(0, 0,  8 + scrunch);
            }

            // A blink is scheduled every 2.5 to 5.5 seconds, and resetting m_BlinkT to 0 starts
            // it.
            if (Time.time > m_NextBlink) { m_BlinkT = 0f; m_NextBlink = Time.time + Random.Range(2.5f, 5.5f); }
            m_BlinkT += Time.deltaTime * 8f;
            // At 8 per second a blink lasts 0.125 s: openness falls from 1 to 0 at mid-blink and
            // returns to 1. The eyes never squash below 10% of their height.
            float open2 = m_BlinkT < 1f ? Mathf.Abs(m_BlinkT * 2f - 1f) : 1f;
            if (m_EyeL) m_EyeL.localScale = new Vector3(0.045f, 0.05f * Mathf.Max(0.1f, open2), 0.03f);
            if (m_EyeR) m_EyeR.localScale = new Vector3(0.045f, 0.05f * Mathf.Max(0.1f, open2), 0.03f);
        }
    }
}
