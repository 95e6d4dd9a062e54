using System.Runtime.InteropServices;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using UnityObj = UnityEngine.Object;
using UnityTime = UnityEngine.Time;

namespace Worldgate
{
    /// Steer the camera during the dive. Runs after the game has placed it for this frame.
    [HarmonyPatch(typeof(GameCamera), "LateUpdate")]
    internal static class SteerCamera
    {
        /// <summary>
        /// A postfix, so the dive's steering is applied after the game's own placement and wins for
        /// this frame.
        /// </summary>
        private static void Postfix(GameCamera __instance) { Dive.Steer(__instance); }
    }

    /// While he dives his controls are held.
    [HarmonyPatch(typeof(Player), "SetControls")]
    internal static class HoldControls
    {
        /// <summary>
        /// A prefix rewriting the ref arguments, so SetControls itself receives no input.
        /// </summary>
        private static void Prefix(Player __instance,
            ref Vector3 movedir, ref bool attack, ref bool attackHold, ref bool secondaryAttack, ref bool secondaryAttackHold, ref bool block, ref bool blockHold, ref bool jump, ref bool crouch, ref bool run, ref bool autoRun, ref bool dodge)
        {
            // Only the local player, and only while the dive holds input; every other call passes
            // through untouched.
            if (!Dive.HoldingInput || __instance != Player.m_localPlayer) { return; }
            movedir = Vector3.zero;
            attack = attackHold = secondaryAttack = secondaryAttackHold = block = blockHold = jump = crouch = run = autoRun = dodge = false;
        }
    }

    /// The game's black screen, handed to the dive each time it is updated.
    [HarmonyPatch(typeof(Hud), "UpdateBlackScreen")]
    internal static class KeepBlackClear
    {
        /// <summary>
        /// Runs after every update, so what the dive sets stands until the game's next update.
        /// </summary>
        private static void Postfix(Hud __instance) { Dive.ClearBlack(__instance); }
    }

    /// The teleport itself : the dive begins where the game's teleport does.
    [HarmonyPatch(typeof(TeleportWorld), "Teleport")]
    internal static class DiveOnJump
    {
        private static void Postfix(TeleportWorld __instance, Player player)
        {
            // Only the local player, and only once the game has really started the teleport.
            if (player == null || player != Player.m_localPlayer || !player.IsTeleporting()) { return; }
            // A dive already waiting is told the teleport began, rather than started again.
            if (Dive.Awaiting) { Dive.TeleportStarted(); }
            else { Dive.Begin(__instance, player, false); }
        }
    }

    /// The light of the way : the blue WASH that swells before his dive and drains after, and the RING of streaks that rushes around him. Across the whole screen, in unscaled time, never blocking input (raycastTarget off).
    internal sealed class DiveFx : MonoBehaviour
    {
        /// <summary>
        /// The wash runs from Rune toward Bright as Wash rises, so a stronger wash is also paler.
        /// </summary>
        private static readonly Color Rune = new Color(0.3f, 0.82f, 0.94f, 1f);
        private static readonly Color Bright = new Color(0.78f, 0.97f, 1f, 1f);

        /// <summary>
        /// The streaks are made once in Awake and reused; none are created or destroyed later.
        /// </summary>
        private const int Streaks = 56;

        private Image wash;                 // whole-screen blue, alpha = Wash
        private RectTransform[] streak;     // the ring's streaks, pooled
        private Image[] streakImage;
        private float[] angle, near, far, speedMul, phase, thick;

        public float Wash;                  // how strong the wash is
        public float Rush;                  // 0 at rest, 1 at his fastest
        public int Direction = 1;           // which way the ring winds

        // chromatic aberration, turned up as the dive peaks : the main camera's PostProcessingBehaviour, its profile's chromaticAberration model. Looked up by name - the real effect when the game has it, nothing when it does not; a failure is kept in ChromaStatus and the camera left alone.
        private static readonly System.Type Behaviour = HarmonyLib.AccessTools.TypeByName("UnityEngine.PostProcessing.PostProcessingBehaviour");

        private object model;               // ChromaticAberrationModel - reflective, so the optional assembly is not needed to build
        private System.Reflection.PropertyInfo enabledProp, settingsProp;
        private System.Reflection.FieldInfo intensityField;
        private object originalSettings; private bool originalEnabled;
        private bool haveModel, triedModel, chromaOn;
        private Camera modelCam;            // which camera the settings came from - a new one is looked up fresh

        public static string ChromaStatus = "not looked for";

        private void Awake()
        {
            GameObject go = new GameObject("WorldgateDiveFx");
            go.transform.SetParent(transform, false);
            Canvas canvas = go.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // A high sort order puts this overlay above overlay canvases with lower ones.
            canvas.sortingOrder = 1090;

            CanvasScaler scaler = go.AddComponent<CanvasScaler>();
            // Matched on height against 1080, so the ring's distances are in units of a 1080-high
            // screen; at 2160 high they cover twice the pixels.
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.matchWidthOrHeight = 1f;

            wash = Img(go.transform, "Wash", Vector2.zero, Vector2.zero, true);
            streak = new RectTransform[Streaks]; streakImage = new Image[Streaks];
            angle = new float[Streaks]; near = new float[Streaks]; far = new float[Streaks];
            speedMul = new float[Streaks]; phase = new float[Streaks]; thick = new float[Streaks];
            // A fixed seed gives the same ring every run.
            System.Random r = new System.Random(11);
            for (int i = 0; i < Streaks; i++)
            {
                Image img = Img(go.transform, "S", new Vector2(0f, 0.5f), Vector2.zero, false);
                streakImage[i] = img; streak[i] = (RectTransform)img.transform;
                // Slots are 360/56 ≈ 6.43° apart, and each angle moves up to 0.8 of a slot, so
                // neighbours never swap or meet.
                angle[i] = (i + (float)r.NextDouble() * 0.8f) / Streaks * 360f;   // angles jittered, so the ring is not a wheel of spokes
                // Streaks start 120–280 units out and end 700–1120 out. The speed factor is
                // 0.6–1.5 and the thickness 2–5.5.
                near[i] = 120f + (float)r.NextDouble() * 160f; far[i] = 700f + (float)r.NextDouble() * 420f;
                speedMul[i] = 0.6f + (float)r.NextDouble() * 0.9f;
                phase[i] = (float)r.NextDouble();
                thick[i] = 2f + (float)r.NextDouble() * 3.5f;
            }
        }

        private static Image Img(Transform parent, string name, Vector2 pivot, Vector2 size, bool stretch)
        {
            GameObject go = new GameObject(name, typeof(RectTransform), typeof(Image));
            go.transform.SetParent(parent, false);
            Image img = go.GetComponent<Image>();
            img.raycastTarget = false;
            // Every image starts hidden; LateUpdate switches them on when there is something to
            // show.
            img.enabled = false;
            RectTransform r = (RectTransform)go.transform;
            if (stretch) { r.anchorMin = Vector2.zero; r.anchorMax = Vector2.one; r.offsetMin = r.offsetMax = Vector2.zero; }
            else { r.pivot = pivot; r.anchorMin = r.anchorMax = new Vector2(0.5f, 0.5f); r.sizeDelta = size; }
            return img;
        }

        private void LateUpdate()
        {
            // the wash
            wash.enabled = Wash > 0.002f;
            // Below 0.002 the wash is switched off rather than drawn invisible.
            if (wash.enabled) { wash.color = new Color(Mathf.Lerp(Rune.r, Bright.r, Wash), Mathf.Lerp(Rune.g, Bright.g, Wash), Mathf.Lerp(Rune.b, Bright.b, Wash), Wash); }

            // the ring - faint as it begins, its streaks longer, thicker and brighter as he goes faster. In unscaled time.
            float a = Mathf.Clamp01(Rush);
            bool on = a > 0.01f && Plugin.Animate;  // animate: the ring turns off whole
            for (int i = 0; i < Streaks; i++)
            {
                Image img = streakImage[i];
                // Enabled is written only when it changes.
                if (img.enabled != on) { img.enabled = on; }
                if (!on) { continue; }

                // A full crossing takes 1 / ((0.35 + 1.6a) × speedMul) seconds: about 2.9 s at
                // rest and 0.51 s at full rush, for a speed factor of 1. A Direction of -1 runs
                // the streaks inward.
                phase[i] = Mathf.Repeat(phase[i] + Direction * UnityTime.unscaledDeltaTime * (0.35f + 1.6f * a) * speedMul[i], 1f);   // Direction flips the winding
                float t = phase[i];
                float dist = Mathf.Lerp(near[i], far[i], t * t);          // ease: slow near, fast far out
                // At full rush, with t 0.75 and a speed factor of 1, a streak is 550 units long.
                float len = (30f + 520f * a) * (0.25f + t) * speedMul[i]; // short nearby, long far out

                RectTransform rt = streak[i];
                rt.localRotation = Quaternion.Euler(0, 0, angle[i]);
                // Placed along its own angle with its pivot on its inner end, so each streak
                // points straight out from the centre.
                rt.anchoredPosition = new Vector2(Mathf.Cos(angle[i] * Mathf.Deg2Rad), Mathf.Sin(angle[i] * Mathf.Deg2Rad)) * dist;
                rt.sizeDelta = new Vector2(len, thick[i] * (0.6f + a));
                // Life is 0 at both ends, so the wrap from 1 back to 0 is not seen as a jump.
                float life = Mathf.Sin(Mathf.PI * Mathf.Clamp01(t));      // in from the fade, brightest mid-flight, out at the rim
                img.color = new Color(Bright.r, Bright.g, Bright.b, 0.75f * a * life);
            }

            // Called every frame, so the aberration is raised and put back even while the ring is
            // off.
            ApplyChroma(Chroma);
        }

        /// The dive's own aberration - 0 at rest, up to a light edge as he goes.
        public float Chroma;

        private void FindModel()
        {
            // Set first, so a failed lookup is not repeated every frame; only a camera change
            // allows another try.
            triedModel = true;
            try
            {
                Camera cam = Camera.main;
                Component pp = Behaviour == null || cam == null ? null : cam.GetComponent(Behaviour);
                object profile = pp == null ? null : AccessTools.Field(Behaviour, "profile")?.GetValue(pp);
                model = profile == null ? null : AccessTools.Field(profile.GetType(), "chromaticAberration")?.GetValue(profile);
                if (model == null) { ChromaStatus = "no post-processing profile on the main camera"; return; }

                enabledProp = AccessTools.Property((model.GetType().BaseType ?? model.GetType()), "enabled") ?? AccessTools.Property(model.GetType(), "enabled");
                settingsProp = AccessTools.Property(model.GetType(), "settings");
                if (enabledProp == null || settingsProp == null) { ChromaStatus = "aberration model has no enabled/settings"; model = null; return; }

                // Kept so Restore can put the profile back as it was.
                originalEnabled = (bool)enabledProp.GetValue(model, null);
                originalSettings = settingsProp.GetValue(model, null);
                intensityField = AccessTools.Field(originalSettings.GetType(), "intensity");
                if (intensityField == null) { ChromaStatus = "aberration settings have no intensity"; model = null; return; }
                haveModel = true; ChromaStatus = "found";
            }
            catch (System.Exception e) { ChromaStatus = "failed: " + e.Message; model = null; }
        }

        private void ApplyChroma(float amount)
        {
            if (!Plugin.Animate) { amount = 0f; }  // animate: the light edge, turned off there too
            // Nothing to add and nothing to undo.
            if (amount <= 0.001f && !chromaOn) { return; }
            if (Camera.main != modelCam) { Restore(); modelCam = Camera.main; triedModel = haveModel = chromaOn = false; }  // a new camera: put the old profile back, look again, do not trust the old
            if (!triedModel) { FindModel(); }
            if (!haveModel) { return; }
            try
            {
                if (amount > 0.001f)
                {
                    object s = settingsProp.GetValue(model, null);  // the model's current settings, boxed, changed and written back
                    // Never below the profile's own intensity, so the dive only adds to it.
                    intensityField.SetValue(s, Mathf.Max((float)intensityField.GetValue(originalSettings), amount));
                    settingsProp.SetValue(model, s, null); enabledProp.SetValue(model, true, null);
                    chromaOn = true;
                }
                else { Restore(); }
            }
            catch (System.Exception e) { haveModel = false; ChromaStatus = "failed: " + e.Message; }
        }

        private void Restore()
        {
            // Undoes only what ApplyChroma changed.
            if (!chromaOn || !haveModel) { chromaOn = false; return; }
            settingsProp.SetValue(model, originalSettings, null);
            enabledProp.SetValue(model, originalEnabled, null);
            chromaOn = false;
        }

        /// <summary>
        /// The camera's profile is put back when this is disabled or destroyed. A failure here is
        /// dropped so teardown is not interrupted.
        /// </summary>
        private void OnDisable() { try { Restore(); } catch (System.Exception) { } }
    }
}
