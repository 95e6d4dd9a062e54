/// The portal travel sequence: zoom the camera in through the glass, let the map build behind it
/// while the painted copy carries the view, then carry the portal mesh out behind the player.
using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;

namespace Worldgate;

/// <summary>
/// The portal dive as a single state machine running Idle, In, Hold, Out and back to Idle. End is
/// the single way back to Idle and undoes the culling mask, listener pause, HUD alpha, cover and
/// arrival swirl.
/// </summary>
internal sealed class Dive : MonoBehaviour
{
    // The camera moves on global time, so the frozen previews move with it. Kept out of the world.
    private static readonly Vector3 Pocket = new(0f, 3000f, 0f);

    public static string Last = "";
    /// <summary>
    /// Set in Awake. Every static entry point does nothing while it is null.
    /// </summary>
    private static Dive inst;
    /// <summary>
    /// Either field may be null if the game lacks it. FirstPerson then answers false and SetFov
    /// skips the sky camera.
    /// </summary>
    private static readonly System.Reflection.FieldInfo SkyCamera = AccessTools.Field(typeof(GameCamera), "m_skyCamera");
    private static readonly System.Reflection.FieldInfo CameraDistance = AccessTools.Field(typeof(GameCamera), "m_distance");
    /// <summary>
    /// Removed from the main camera while diving. savedMask holds the mask to put back.
    /// </summary>
    private static readonly int Characters = LayerMask.GetMask(
        "character", "character_net", "character_ghost", "character_noenv", "ghost");

    private enum Phase { Idle, In, Hold, Out }
    private Phase phase;
    private float phaseAt;
    private bool freeze;
    private bool testOut;
    private bool testCover;
    /// <summary>
    /// Used in place of elapsed time while frozen, including by Wobble, so a held test frame does
    /// not shake.
    /// </summary>
    private float frozenT;

    private Player player;
    private Vector3 startPlayer;
    private TeleportWorld source;
    private Vector3 sourcePos;
    private Vector3 startPos;
    private Quaternion startRot;
    private bool haveStart;
    private Vector3 holdC, holdF;
    private float holdSide, stopDist = 3f, holdDist;
    private float rollSign = 1f;
    private int savedMask;
    private bool hidden;
    private bool burst, whooshed;
    private bool outHide;

    private Transform arrival;
    private Material arrivalMat;
    private Vector3 arrivalScale;
    private float arrivalPhase;

    private DiveFx fx;

    // The travelling cover: a copy of the build part-way through and the world being forgotten.
    private Material coverMat, backMat, sparkMat;
    private Mesh coverMesh, backMesh;
    private GameObject cover;
    private Transform coverCam;
    private Transform copyRoot;
    private ParticleSystem loadSparks;
    private float coverPhase;
    private float humVolume = 0.8f;
    private float HumV => humVolume * Plugin.SoundVolume.Value;
    private float holdAt;
    private AudioClip humClip;
    private UnityEngine.Audio.AudioMixerGroup humMixer;
    private AudioSource hum;
    private readonly List<Material> copyMats = new();
    private int coverLayer = -1;
    private bool coverBitWasOn;
    private float holdFov = 70f;

    // The faster the perception speed, the quicker the whole thing plays. Player time stays normal.
    // Turned-off animation is the same presentation with the time, fields and cuts removed.
    private bool calm;
    private float InT => calm ? CalmIn : TimeIn;
    private CanvasGroup hudGroup;
    private bool hudAdded;
    private float hudWas = 1f;
    private bool awaiting;
    private float awaitDeadline;
    private bool silenced;
    private bool holdingInput;
    // True while the dive waits for the teleport to start, so the controls can be held until then.
    public static bool Awaiting => inst != null && inst.awaiting;
    public static bool HoldingInput => inst != null && inst.holdingInput;

    private const float CalmIn = 0.35f;
    private const float TimeIn = 1.1f;
    private const float TimeOut = 1.2f;
    private const float ArrivalHold = 1.0f;
    private const float Close = 0.9f;
    private const float StopAt = 3f;
    private const float GiveUp = 60f;
    private const float MovedAway = 3f;
    private const float CoverFade = 0.35f;

    // How long from the outside to the glass, so it plays out the same at a short walk or from out
    // of sight. The fog scale then puts it back to the live distance, which is what gives the dive
    // its sense of speed from either side. The zoom holds once the glass is at almost no distance.
    private const float DollyInto = 0.14f;
    // Ends in the same field of view as the held frame, so handing the glass back is invisible.
    private const float FovRush = 105f, FovHold = 70f;
    private const float FovBurst = 112f;

    /// <summary>
    /// A distance of zero or less is first person. An unreadable field counts as third person.
    /// </summary>
    private static bool FirstPerson(GameCamera game)
    {
        if (CameraDistance != null && CameraDistance.GetValue(game) is float distance)
            return distance <= 0;
        return false;
    }
    private const float PictureFov = 75f;

    private void Awake()
    {
        inst = this;
        fx = gameObject.AddComponent<DiveFx>();
    }

    /// <summary>
    /// Smoothstep, clamped to 0..1. At 0.25 it gives 0.15625; at 0.5 it gives 0.5.
    /// </summary>
    private static float Smooth(float t)
    {
        t = Mathf.Clamp01(t);
        return t * t * (3 - 2 * t);
    }

    /// <summary>
    /// Ease-out cubic, clamped. At 0.5 it gives 0.875.
    /// </summary>
    private static float Cubic(float t)
    {
        t = Mathf.Clamp01(t);
        return 1 - (1 - t) * (1 - t) * (1 - t);
    }

    /// <summary>
    /// False when the portal has no vortex mesh, and Begin and Test refuse to start then. The
    /// centre is the mesh bounds centre in world space.
    /// </summary>
    private static bool Opening(TeleportWorld tw, out Vector3 center, out Vector3 fwd)
    {
        center = fwd = Vector3.zero;
        Transform v = tw == null ? null : tw.transform.Find("_target_found_red/WG_Vortex");
        MeshFilter mf = v == null ? null : v.GetComponent<MeshFilter>();
        if (mf == null || mf.sharedMesh == null) return false;
        center = v.TransformPoint(mf.sharedMesh.bounds.center);
        fwd = v.forward;
        return true;
    }

    /// <summary>A point off the glass plane and the rotation that looks straight at it.</summary>
    private static void Near(Vector3 center, Vector3 fwd, float side, float away, out Vector3 pos, out Quaternion rot)
    {
        pos = center + fwd * side * away;
        rot = Quaternion.LookRotation(center - pos, Vector3.up);
    }

    /// <summary>
    /// Each noise term lies in -1..1 and is multiplied by shake in degrees. The roll is added on
    /// the z axis.
    /// </summary>
    private Quaternion Wobble(float shake, float roll)
    {
        float t = freeze ? frozenT : Time.unscaledTime;
        float n(float seed, float rate) => (Mathf.PerlinNoise(t * rate, seed) - 0.5f) * 2f;
        return Quaternion.Euler(n(0.3f, 7f) * shake, n(1.7f, 7f) * shake, roll + n(3.1f, 5f) * shake);
    }

    /// <summary>Sets everything up before the camera moves, so the machine can be built while the
    /// screen is still clear.</summary>
    private void Prepare(TeleportWorld portal, Player p)
    {
        // Ends any previous dive first, so calling Test while one runs cannot leave a second
        // cover, paused listener or hidden mask behind.
        End();
        player = p;
        source = portal;
        sourcePos = portal.transform.position;
        startPlayer = p.transform.position;
        haveStart = false;
        hidden = false;
        burst = whooshed = false;
        rollSign = UnityEngine.Random.value < 0.5f ? -1f : 1f;

        Transform v = portal.transform.Find("_target_found_red/WG_Vortex");
        // A copy of the vortex material, so the shader values set later never reach the real
        // portal's shared material. It is destroyed in End, not DestroyCover, because OpenSwirl
        // copies it after the cover is gone.
        coverMat = new Material(v.GetComponent<Renderer>().sharedMaterial);
        coverMesh = v.GetComponent<MeshFilter>().sharedMesh;

        Transform mist = portal.transform.Find("_target_found_red/WG_Mist");
        sparkMat = mist?.GetComponent<ParticleSystemRenderer>()?.sharedMaterial;

        // The hum is our own loop when there is one, otherwise the portal's own sound.
        AudioSource from = portal.transform.Find("_target_found_red/SFX")?.GetComponent<AudioSource>();
        humClip = Sfx.Loop != null ? Sfx.Loop : from == null ? null : from.clip;
        humMixer = from == null ? null : from.outputAudioMixerGroup;
        // With a portal source the volume has a floor of 0.5; without one it is 0.8.
        humVolume = from == null ? 0.8f : Mathf.Max(from.volume, 0.5f);
    }

    /// <summary>Called by the patch that starts the teleport, while the screen is still covered.</summary>
    public static bool Begin(TeleportWorld portal, Player p, bool beforeTeleport = false)
    {
        if (inst == null) return false;
        Last = $"begin: phase={inst.phase} zoom={Plugin.PortalZoom.Value} animate={Plugin.Animate} " +
               $"camera={Camera.main != null} opening={Opening(portal, out _, out _)}";
        if (inst.phase != Phase.Idle || !Plugin.PortalZoom.Value || Camera.main == null) return false;
        if (!Opening(portal, out _, out _)) return false;

        inst.Prepare(portal, p);
        inst.calm = !Plugin.Animate;
        inst.phase = Phase.In;
        inst.phaseAt = Time.unscaledTime;
        inst.freeze = false;
        if (!inst.calm) inst.Play(Rush(), 0.9f, 1f);
        if (beforeTeleport)
        {
            inst.awaiting = true;
            inst.awaitDeadline = Time.unscaledTime + 5f;
            inst.holdingInput = true;
        }
        return true;
    }

    /// <summary>Called once the long teleport delay has passed and the world jump can start.</summary>
    public static void TeleportStarted()
    {
        if (inst != null && inst.awaiting)
        {
            inst.awaiting = false;
            inst.holdingInput = false;
            Last += $" | teleport called {Time.unscaledTime - inst.phaseAt:0.00} s in";
        }
    }

    /// <summary>Called if the teleport did not start, so the player keeps control of themselves.</summary>
    public static void Abort()
    {
        // Only a dive still waiting is ended. Once the teleport has started the dive runs its
        // course.
        if (inst != null && inst.awaiting) inst.End();
    }

    /// <summary>Holds the dive at a moment of its own, for looking at the machine one piece at a time.</summary>
    public static void Test(TeleportWorld tw, float t, string mode)
    {
        if (inst == null || !Opening(tw, out _, out _)) return;
        inst.Prepare(tw, Player.m_localPlayer);
        inst.freeze = true;
        inst.testOut = mode == "out";
        inst.testCover = mode == "cover";
        inst.calm = false;
        inst.frozenT = mode == "cover" ? TimeIn + t : t;
        inst.phase = mode == "out" ? Phase.Out : Phase.In;
        inst.outHide = mode == "out";
        inst.phaseAt = 0;
    }

    public static void Stop() { if (inst != null) inst.End(); }

    private void End()
    {
        if (phase != Phase.Idle)
            Last += $" | ended in {phase} after {Time.unscaledTime - phaseAt:0.00} s, from " +
                    $"{new System.Diagnostics.StackTrace(1).GetFrame(0)?.GetMethod().Name}/" +
                    $"{new System.Diagnostics.StackTrace(2).GetFrame(0)?.GetMethod().Name}";
        // Every step checks its own state, so End can run repeatedly and from Idle.
        Unhide();
        Silence(false);
        HudRestore();
        DestroyCover();
        DestroyArrival();
        if (fx != null)
        {
            fx.Chroma = fx.Rush = fx.Wash = 0;
        }
        holdingInput = false;
        if (coverMat != null) { Destroy(coverMat); coverMat = null; }
        phase = Phase.Idle;
        freeze = testOut = testCover = false;
        awaiting = false;
    }

    private void Unhide()
    {
        if (hidden && Camera.main != null) Camera.main.cullingMask = savedMask;
        hidden = false;
    }

    /// <summary>Fades our hum in while the dive holds, and out again once it is over.</summary>
    private void Hum()
    {
        // Runs every frame, even when Idle, so the hum fades out after End instead of cutting off.
        // It covers the full HumV in 0.3 s going up and in TimeOut (1.2 s) going down: at HumV 0.8
        // that is about 2.67 per second up.
        if (hum == null) return;
        bool on = phase == Phase.Hold;
        float want = on ? HumV : 0f;
        hum.volume = Mathf.MoveTowards(hum.volume, want,
            Time.unscaledDeltaTime * Mathf.Max(HumV, 0.05f) / (on ? 0.3f : TimeOut));
        // Starts at 0.8 and rises to 1 while held, then climbs towards 1.35 at 0.5 per second
        // while fading out.
        hum.pitch = Mathf.MoveTowards(hum.pitch, on ? 1f : 1.35f, Time.unscaledDeltaTime * (on ? 1f : 0.5f));
        // Only destroyed once silent, so StartHum can build a new one on the next dive.
        if (!on && hum.volume <= 0.001f) { Destroy(hum.gameObject); hum = null; }
    }

    private void HudFade(float a)
    {
        GameObject root = Hud.instance == null ? null : Hud.instance.m_rootObject;
        if (root == null) return;
        // Cached once. If the HUD root had no CanvasGroup one is added and removed on restore; an
        // existing one's alpha is the base that fades are scaled from.
        if (hudGroup == null)
        {
            hudGroup = root.GetComponent<CanvasGroup>();
            hudAdded = hudGroup == null;
            if (hudAdded) hudGroup = root.AddComponent<CanvasGroup>();
            hudWas = hudAdded ? 1f : hudGroup.alpha;   // its editor prefab runs below 1
        }
        hudGroup.alpha = hudWas * Mathf.Clamp01(a);
    }

    private void HudRestore()
    {
        if (hudGroup != null)
        {
            hudGroup.alpha = hudWas;
            if (hudAdded) Destroy(hudGroup);
        }
        hudGroup = null;
        hudAdded = false;
    }

    /// <summary>
    /// Pauses everyone else's sound, including the game's own music, through the listener pause.
    /// Ours keeps playing, because our sources ignore the listener's pause state.
    /// </summary>
    private void Silence(bool on)
    {
        if (on == silenced) return;
        silenced = on;
        // The pause is global. The hum and every Play source set ignoreListenerPause, so only they
        // keep sounding. The guard above keeps End from unpausing sound this class did not pause.
        AudioListener.pause = on;
        Last += $" | other sound {(on ? "paused" : "back")} (listener pause now {AudioListener.pause}) at {Time.unscaledTime:0.0}";
    }

    private void StartHum()
    {
        if (humClip == null || hum != null) return;
        GameObject go = new("WorldgateHum");
        go.transform.SetParent(transform, false);
        hum = go.AddComponent<AudioSource>();
        hum.clip = humClip;
        hum.loop = true;
        hum.spatialBlend = 0f;
        hum.volume = 0f;
        hum.pitch = 0.8f;
        hum.ignoreListenerPause = true;
        hum.outputAudioMixerGroup = humMixer;
        hum.Play();
    }

    private void Update()
    {
        Hum();
        // Idle and frozen tests skip the watchdog.
        if (phase == Phase.Idle || freeze) return;
        // Respawning, dying or taking too long ends it straight away.
        if (player == null || player.IsDead() || Time.unscaledTime - phaseAt > GiveUp) End();
    }

    /// <summary>Called at the end of the game's own camera update, which then shows our frame.</summary>
    public static void Steer(GameCamera game)
    {
        if (inst == null || inst.phase == Phase.Idle) return;
        try { inst.Apply(game.transform); }
        catch (System.Exception e)
        {
            // A camera problem must never be a stuck screen.
            Plugin.Log.LogWarning($"Portal Network: the portal zoom failed, normal camera restored: {e.Message}");
            inst.End();
        }
    }

    private static void SetFov(GameCamera game, float fov)
    {
        Camera main = Camera.main;
        if (main != null) main.fieldOfView = fov;
        if (SkyCamera?.GetValue(game) is Camera sky) sky.fieldOfView = fov;
    }

    /// <summary>Uses the same field that the game camera's own effect smoothing uses, so the dive
    /// goes out and comes back at the field of view the camera was using just now.</summary>
    private void Apply(Transform cam)
    {
        GameCamera game = cam.GetComponent<GameCamera>();
        // Read from the main camera each frame, 65 if none. The start and end of the zoom are
        // measured from it.
        float nat = Camera.main != null ? Camera.main.fieldOfView : 65f;
        // A time multiplier with a floor of 0.25, so a zero or tiny setting cannot stall the dive.
        // At 2, TimeIn (1.1 s) is reached after 0.55 s of real time.
        float smooth = Mathf.Max(0.25f, Plugin.UiSpeed.Value);
        Pose natural = new(cam.position, cam.rotation);

        if (!haveStart)
        {
            startPos = natural.position;
            startRot = natural.rotation;
            haveStart = true;
            // The nearest the camera gets is a couple of metres in front of the glass, whatever the
            // distance was; the scale applied on the way in carries this back to the live one.
            if (Opening(source, out var oc, out var of))
                stopDist = Mathf.Clamp(Mathf.Min(StopAt, Vector3.Distance(startPos, oc)), 1.2f, StopAt);
        }

        float t = freeze ? frozenT : (Time.unscaledTime - phaseAt) * smooth;

        if (phase == Phase.In || phase == Phase.Hold)
        {
            // Win: it either arrived or stopped trying. Held while frozen.
            if (!freeze)
            {
                // Judged from where the player is, so it is not at the mercy of the camera's own
                // damped end position, and only once the journey has had a fair throw to it.
                Vector3 away = player.transform.position - startPlayer;
                bool moved = away.sqrMagnitude > MovedAway * MovedAway;
                if (awaiting && Time.unscaledTime > awaitDeadline) { End(); return; }
                // Once the player is no longer teleporting, moving more than MovedAway (3 m)
                // counts as arrival and starts Out at t = 0; otherwise the journey failed and
                // everything ends.
                if (!awaiting && !player.IsTeleporting() && t > 0.2f)
                {
                    if (moved) { StartOut(); t = 0f; } else End();
                    // End leaves the phase Idle and StartOut leaves it Out, so this tells the two
                    // apart.
                    if (phase == Phase.Idle) return;
                }
            }

            if (phase == Phase.In && (t >= InT || (freeze && testCover))) EnterHold(t);
            // Returns after In or Hold so OutPhase never runs on the same frame, unless StartOut
            // has just switched to Out, in which case this falls through with t reset to 0.
            if (phase == Phase.In || phase == Phase.Hold) { InAndHold(cam, game, nat, t); return; }
        }

        if (phase == Phase.Out) OutPhase(cam, game, natural, nat, t);
    }

    private void InAndHold(Transform cam, GameCamera game, float nat, float t)
    {
        // In reads the glass afresh every frame; Hold uses the values captured in EnterHold.
        Vector3 c = holdC, f = holdF;
        float side = holdSide;
        if (phase != Phase.Hold)
        {
            if (source == null || !Opening(source, out c, out f)) { End(); return; }
            // +1 when the camera started on the fwd face of the glass.
            side = Mathf.Sign(Vector3.Dot(startPos - c, f));
        }

        if (!calm && !hidden && Camera.main != null)
        {
            savedMask = Camera.main.cullingMask;
            Camera.main.cullingMask &= ~Characters;
            hidden = true;
        }

        if (phase == Phase.In)
        {
            if (calm)
            {
                // Without animation the camera holds its start pose and only the HUD fades, over
                // 0.35 s.
                cam.SetPositionAndRotation(startPos, startRot);
                HudFade(1f - Smooth(t / CalmIn));
                return;
            }
            HudFade(1f - Smooth(t / 0.5f));
            float u = Mathf.Clamp01(t / TimeIn), e = Smooth(u);
            Near(c, f, side, stopDist, out var dp, out var dr);
            Vector3 p = Vector3.Lerp(startPos, dp, e);
            // Shake grows with u squared, and the roll peaks halfway through because of the sine.
            Quaternion r = Quaternion.Slerp(startRot, dr, e) * Wobble(0.45f * u * u, 4.5f * rollSign * Mathf.Sin(Mathf.PI * u));
            cam.SetPositionAndRotation(p, r);
            // For example at u = 0.65 the field of view is exactly FovRush, 105.
            SetFov(game, u < 0.65f
                // The zoom holds the held field once it is at almost no distance, ending at the
                // field the holding frame is shown in.
                ? Mathf.Lerp(nat, FovRush, Smooth(u / 0.65f))
                : Mathf.Lerp(FovRush, FovHold, Smooth((u - 0.65f) / 0.35f)));
            fx.Rush = e * e;
            fx.Direction = 1;
            fx.Chroma = 0.7f * e;
            fx.Wash = 0.18f * u * u * u;
        }
        else
        {
            float h = t - InT;
            HudFade(0);
            Vector3 p;
            Quaternion r;
            if (calm)
            {
                holdDist = stopDist;
                p = startPos;
                r = startRot;
            }
            else
            {
                // Creeps from stopDist to 55% of it over 5 s: from 3 m to 1.65 m.
                holdDist = Mathf.Lerp(stopDist, stopDist * 0.55f, Smooth(h / 5f));
                Near(c, f, side, holdDist, out p, out r);
            }
            // The main camera is only posed for the first 0.45 s of the hold; by then the backdrop
            // has reached full alpha at CoverFade (0.35 s) and the copy camera covers the screen.
            if (h < 0.45f) cam.SetPositionAndRotation(p, r);
            SetFov(game, holdFov);
            AnimateCover(h, p, r);
            if (calm) return;
            fx.Rush = Mathf.Lerp(1f, 0.12f, Smooth(h / 0.6f));
            fx.Direction = 1;
            fx.Chroma = 0.7f * (1f - Smooth(h / 0.4f));
            fx.Wash = 0.45f * (1f - Cubic(h / 0.4f));
        }
    }

    /// <summary>Holds the camera at its own position and builds the cover there.</summary>
    private void EnterHold(float t)
    {
        if (source == null || !Opening(source, out holdC, out holdF)) { End(); return; }
        holdSide = Mathf.Sign(Vector3.Dot(startPos - holdC, holdF));
        holdDist = stopDist;
        holdAt = t;
        // Without animation the current field of view is kept.
        holdFov = calm && Camera.main != null ? Camera.main.fieldOfView : FovHold;
        // No free layer, no camera or no material ends the dive instead of holding on nothing.
        if (!StartCover(holdC, holdF, holdSide)) { End(); return; }
        phase = Phase.Hold;
        // Rebases the start time so t carries on unbroken into Hold: with a speed of 2 and t =
        // 1.1, phaseAt becomes now minus 0.55 s, so the next frame reads t just past 1.1 again.
        if (!freeze) phaseAt = Time.unscaledTime - t / Mathf.Max(0.25f, Plugin.UiSpeed.Value);
    }

    private void StartOut()
    {
        // Characters come back and sound resumes. outHide hides them again on the first Out frame,
        // once the camera is at the destination.
        Unhide();
        Silence(false);
        phase = Phase.Out;
        phaseAt = Time.unscaledTime;
        outHide = true;
    }

    private void OutPhase(Transform cam, GameCamera game, Pose natural, float nat, float t)
    {
        // In first person Out is a 0.45 s flash and HUD fade-in, then End.
        if (FirstPerson(game))
        {
            // On foot there is no dolly. The moment the journey succeeds the burst still plays on
            // the way out, then everything is put back behind a screen that clears straight into
            // the game you already have in your hands.
            holdingInput = false;
            if (!calm)
            {
                fx.Wash = 0.5f * (1f - Cubic(t / 0.45f));
                fx.Rush = 0.7f * (1f - Cubic(t / 0.45f));
                fx.Direction = 1;
                fx.Chroma = 0.5f * (1f - Cubic(t / 0.45f));
            }

            if (!burst) { burst = true; if (!calm) Play(Boom(), 0.9f, 1f); }

            HudFade(Smooth(t / 0.45f));
            if (cover != null) DestroyCover();
            if (!freeze && t >= 0.45f) End();
            return;
        }
        // testOut plays the burst against the destination the player last saw, which is the one the
        // dive left them at.
        TeleportWorld dest = testOut ? source : Arrival();
        if (dest == null || !Opening(dest, out var c, out var f)) { End(); return; }
        // The move back is what carries the camera the last of the way in, so hand the glass back
        // the moment it starts rather than holding it until the ease-out ends.
        if (cover != null && calm) DestroyCover();

        if (cover != null)
        {
            // The copy camera carries on into the glass, then the copy goes.
            float dist = Mathf.Lerp(holdDist, Close, Smooth(t / DollyInto));
            // Pocket is added here because pose = true makes AnimateCover take the position as it
            // is, without adding Pocket or shake.
            Near(holdC + Pocket, holdF, holdSide, dist, out var dp, out var dr);
            AnimateCover(1f, dp, dr, true);
            if (t >= DollyInto) DestroyCover();
        }

        if (!burst)
        {
            burst = true;
            if (!calm) { Play(Boom(), 1f, 1f); Burst(c, f, 1f); OpenSwirl(dest, 1f); }
        }

        // u is negative during the first ArrivalHold second, which holds input and frames the
        // destination. After that e eases 0 to 1 over TimeOut.
        float u = t - ArrivalHold;
        holdingInput = !freeze && u < 0;
        float e = u <= 0 ? 0f : Cubic(u / TimeOut);
        if (u >= 0 && !whooshed) { whooshed = true; if (!calm) Play(Whoosh(), 0.9f, 1f); }

        Transform tr = dest.transform;
        // A framing point in front of the destination along its forward and 1.7 m up, looking
        // along that forward.
        Vector3 fp = tr.position + tr.forward * 1.2f + Vector3.up * 1.7f;
        Quaternion fr = Quaternion.LookRotation(tr.forward, Vector3.up);

        if (outHide && !hidden && Camera.main != null)
        {
            savedMask = Camera.main.cullingMask;
            Camera.main.cullingMask &= ~Characters;
            hidden = true;
        }
        outHide = false;
        // Characters return once u passes 0.36.
        if (hidden && u > 0.36f) Unhide();
        // The last of the painted swirl goes out over the meeting, so what is left is your world
        // arrived rather than the build arriving.
        AnimateArrival(t, u);

        float decay = 1f - Smooth(t / 1.4f);
        // 0 at both ends of the pull-out and 1 halfway, lifting the camera 2.4 m and widening the
        // field of view by 10.
        float ride = calm ? 0f : Mathf.Sin(Mathf.PI * e);
        // The holding frame has simply stopped moving by the time it ends, so the pull-out begins
        // from that same place rather than from a wound-up camera.
        HudFade(u <= 0 ? 0 : Smooth(u / (TimeOut * 0.8f)));
        Vector3 p = Vector3.Lerp(fp, natural.position, e) + Vector3.up * (2.4f * ride);
        Quaternion r = Quaternion.Slerp(fr, natural.rotation, Smooth(e))
                       * (calm ? Quaternion.identity : Wobble(0.7f * decay + 0.35f * ride, 5f * rollSign * (1f - Smooth(t / 0.6f))));
        cam.SetPositionAndRotation(p, r);
        // While held, 112 eases to 75 over 0.5 s; then 75 goes to the live field of view.
        SetFov(game, u <= 0
            ? (calm ? PictureFov : Mathf.Lerp(FovBurst, PictureFov, Smooth(t / 0.5f)))
            : Mathf.Lerp(PictureFov, nat, e) + 10f * ride);

        if (calm) { if (!freeze && u >= TimeOut) End(); return; }

        fx.Wash = t < DollyInto
            ? Mathf.Lerp(0.2f, 0.6f, Smooth(t / DollyInto))
            : 0.6f * (1f - Cubic((t - DollyInto) / 0.45f));
        fx.Rush = Mathf.Max(Mathf.Lerp(1f, 0.1f, Smooth(t / TimeOut)), 0.8f * ride);
        fx.Direction = u > 0 ? -1 : 1;
        fx.Chroma = Mathf.Max(0.8f * (1f - Smooth(t / 0.8f)), 0.45f * ride);
        if (!freeze && u >= TimeOut) End();
    }

    // ----- the travelling cover, which is what the player sees for the whole journey -----

    /// <summary>A layer with nothing on it, to render the copy on.</summary>
    private static int FreeLayer()
    {
        // Searches from 31 down to 8 for an unnamed layer, leaving 0 to 7 alone. Returns -1 when
        // all are named, which makes StartCover fail and the dive end.
        for (int i = 31; i >= 8; i--)
            if (string.IsNullOrEmpty(LayerMask.LayerToName(i))) return i;
        return -1;
    }

    private static void SetLayer(GameObject go, int layer)
    {
        foreach (Transform t in go.GetComponentsInChildren<Transform>(true))
            t.gameObject.layer = layer;
    }

    private static void CopyMesh(Transform parent, string name, Mesh mesh, Material mat, Transform like, int layer)
    {
        GameObject g = new(name) { layer = layer };
        g.transform.SetParent(parent, false);
        // copyRoot and cover sit at the origin unrotated and unscaled, so world pose plus Pocket
        // and lossyScale as localScale reproduce the original exactly, just moved up.
        g.transform.SetPositionAndRotation(like.position + Pocket, like.rotation);
        g.transform.localScale = like.lossyScale;
        g.AddComponent<MeshFilter>().sharedMesh = mesh;
        MeshRenderer r = g.AddComponent<MeshRenderer>();
        r.sharedMaterial = mat;
        r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        r.receiveShadows = false;
    }

    /// <summary>Builds the portal, its swirl and its houses somewhere out of sight, then builds a
    /// camera that renders it. Both cameras share the screen, so the copy is what is on it.</summary>
    private bool StartCover(Vector3 c, Vector3 f, float side)
    {
        coverLayer = FreeLayer();
        if (coverLayer < 0 || Camera.main == null || coverMat == null || coverMesh == null) return false;
        int layer = coverLayer;
        coverPhase = 0f;

        cover = new GameObject("WorldgateCover") { layer = layer };

        // The copy camera: the main one's own settings, but drawn after it and clearing over it.
        GameObject cc = new("CopyCamera") { layer = layer };
        cc.transform.SetParent(cover.transform, false);
        coverCam = cc.transform;
        Camera cam = cc.AddComponent<Camera>();
        cam.CopyFrom(Camera.main);
        cam.clearFlags = CameraClearFlags.SolidColor;
        cam.cullingMask = 1 << layer;
        cam.depth = Camera.main.depth + 10;
        cam.nearClipPlane = 0.05f;   // close enough for the copy to sit a couple of metres off
        cam.farClipPlane = 80f;
        cam.fieldOfView = holdFov;
        cam.allowMSAA = false;
        // Remembered so DestroyCover only turns the bit back on when the main camera had it to
        // begin with.
        coverBitWasOn = (Camera.main.cullingMask & (1 << layer)) != 0;
        Camera.main.cullingMask &= ~(1 << layer);

        copyRoot = new GameObject("PortalCopy") { layer = layer }.transform;
        copyRoot.SetParent(cover.transform, false);

        Transform housing = source.transform.Find("New/small_portal");
        MeshFilter hmf = housing == null ? null : housing.GetComponent<MeshFilter>();
        Renderer hmr = housing == null ? null : housing.GetComponent<Renderer>();
        if (hmf != null && hmr != null && hmf.sharedMesh != null)
        {
            // A per-copy material, tracked in copyMats so DestroyCover frees it.
            Material m = new(hmr.sharedMaterial);
            copyMats.Add(m);
            CopyMesh(copyRoot, "Housing", hmf.sharedMesh, m, housing, layer);
        }
        Transform vsrc = source.transform.Find("_target_found_red/WG_Vortex");
        CopyMesh(copyRoot, "Swirl", coverMesh, coverMat, vsrc, layer);

        // The portal's own back-edge glows, so the copy is in the same soft light as the swirl.
        foreach (ParticleSystem ps in source.GetComponentsInChildren<ParticleSystem>(true))
        {
            // Matches WG_Mist and any name starting with it. The exact name emits 10 per second,
            // the rest 4.
            if (!ps.name.StartsWith("WG_Mist")) continue;
            GameObject g = UnityEngine.Object.Instantiate(ps.gameObject, copyRoot);
            g.transform.SetPositionAndRotation(ps.transform.position + Pocket, ps.transform.rotation);
            SetLayer(g, layer);
            ParticleSystem clone = g.GetComponent<ParticleSystem>();
            var e = clone.emission;
            e.enabled = true;
            e.rateOverTime = ps.name == "WG_Mist" ? 10f : 4f;
            clone.Play();
        }

        // A light of its own for the copy, and a local one where the jump came from, so the
        // framing keeps meaning something after the player has gone.
        GameObject sunGo = new("Sun") { layer = layer };
        sunGo.transform.SetParent(copyRoot, false);
        Light sun = sunGo.AddComponent<Light>();
        sun.type = LightType.Directional;
        // Lights only the copy layer.
        sun.cullingMask = 1 << layer;
        sun.shadows = LightShadows.None;
        Light s = RenderSettings.sun;
        sun.color = s != null ? s.color : new Color(0.95f, 0.9f, 0.8f);
        sun.intensity = 0.7f;
        sunGo.transform.rotation = Quaternion.Euler(48f, -35f, 0f);

        GameObject glow = new("Glow") { layer = layer };
        glow.transform.SetParent(copyRoot, false);
        // Off to one side of the entrance rather than on the edge of it, where its light would
        // slide across both bevel faces and quietly change which of the pair reads as light.
        glow.transform.position = c + Pocket + f * side * 0.8f;
        Light l = glow.AddComponent<Light>();
        l.type = LightType.Point;
        l.cullingMask = 1 << layer;
        l.shadows = LightShadows.None;
        l.color = new Color(0.25f, 0.65f, 1f);
        l.intensity = 1.3f;
        l.range = 8f;

        // Everything that was left out of this camera is the world, and it is being written over
        // right now, so it fades to almost nothing rather than popping.
        Shader ui = Shader.Find("UI/Default") ?? Shader.Find("Sprites/Default");
        if (ui != null)
        {
            backMat = new Material(ui);
            GameObject back = new("Backdrop") { layer = layer };
            // A child of the copy camera 25 m ahead, inside its 80 m far clip and 120 m across, so
            // it fills the view behind the copy wherever the camera turns.
            back.transform.SetParent(coverCam, false);
            back.transform.localPosition = new Vector3(0f, 0f, 25f);
            back.transform.localScale = new Vector3(120f, 120f, 1f);
            Mesh quad = backMesh = new() { name = "wg_cover_quad" };
            quad.vertices = new[] { new Vector3(-.5f, -.5f, 0), new Vector3(.5f, -.5f, 0),
                new Vector3(-.5f, .5f, 0), new Vector3(.5f, .5f, 0) };
            quad.uv = new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(0, 1), new Vector2(1, 1) };
            // Clockwise as seen from the copy camera, which looks along +z, so the front face
            // points at it.
            quad.triangles = new[] { 0, 2, 1, 2, 3, 1 };
            quad.RecalculateBounds();
            back.AddComponent<MeshFilter>().sharedMesh = quad;
            MeshRenderer bmr = back.AddComponent<MeshRenderer>();
            bmr.sharedMaterial = backMat;
            bmr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }

        // Travelling motes, which is what a player reads as it moving rather than sitting still
        if (sparkMat != null && !calm) loadSparks = Sparks(c + Pocket, f * side, layer, false);

        StartHum();
        // No music, no UI sounds, nothing of the game's: the glass takes over until it arrives.
        Silence(true);
        Vector3 pos; Quaternion rot;
        if (calm)
        {
            pos = startPos + Pocket;
            rot = startRot;
        }
        else Near(c + Pocket, f, side, stopDist, out pos, out rot);
        coverCam.SetPositionAndRotation(pos, rot);
        AnimateCover(0f, pos, rot);
        return true;
    }

    /// <summary>Keeps the copy wobbling in step with the camera, and fades the backdrop in.</summary>
    private void AnimateCover(float th, Vector3 gamePos, Quaternion gameRot, bool pose = false)
    {
        if (cover == null) return;
        coverPhase += Time.unscaledDeltaTime;
        coverMat.SetFloat("_Phase", coverPhase * 1.3f + 6f);
        // Overridden by whichever preview each night was built from, so the copy glows the same
        // colours as the place it came from whatever cycle it was built from.
        coverMat.SetFloat("_Alive", Plugin.Alive.Value);
        coverMat.SetFloat("_Night", 1f - Preview.Dayness());
        // In the copy its whole job is to be read from the outside, so the pinkish track glow
        // carries through however close the camera is
        coverMat.SetFloat("_Rim", 1f);
        coverMat.SetFloat("_Window", 1f);
        coverMat.SetFloat("_Flash", 0f);
        Quaternion shake = Wobble(0.05f, 0f);
        // With pose the caller supplies the final Pocket pose; without it the live camera pose is
        // shifted into the pocket and given a small shake.
        coverCam.SetPositionAndRotation(pose ? gamePos : gamePos + Pocket, pose ? gameRot : gameRot * shake);
        // Backdrop alpha goes 0 to 1 over CoverFade. At th = 0.175 it is 0.5.
        if (backMat != null) backMat.color = new Color(0.01f, 0.015f, 0.025f, pose ? 1f : Smooth(th / CoverFade));
        if (loadSparks != null)
        {
            var e = loadSparks.emission;
            // Ramps to 34 per second over 0.6 s of hold.
            e.rateOverTime = 34f * Smooth(th / 0.6f);
        }
    }

    private ParticleSystem Sparks(Vector3 at, Vector3 dir, int layer, bool bursting)
    {
        GameObject g = new(bursting ? "WG_Burst" : "WG_Sparks") { layer = layer };
        g.transform.position = at;
        g.transform.rotation = Quaternion.LookRotation(dir);
        ParticleSystem ps = g.AddComponent<ParticleSystem>();
        // Stopped before the modules are set, so nothing emits with default settings. The Play at
        // the end starts it.
        ps.Stop(true);
        var main = ps.main;
        main.loop = !bursting;
        main.playOnAwake = false;
        main.startLifetime = bursting ? new ParticleSystem.MinMaxCurve(0.9f, 1.8f) : new ParticleSystem.MinMaxCurve(1.6f, 2.8f);
        main.startSpeed = bursting ? new ParticleSystem.MinMaxCurve(3f, 9f) : new ParticleSystem.MinMaxCurve(0.5f, 1.6f);
        main.startSize = bursting ? new ParticleSystem.MinMaxCurve(0.05f, 0.13f) : new ParticleSystem.MinMaxCurve(0.025f, 0.065f);
        // World space, so motes already emitted stay where they were when the emitter moves with
        // the camera.
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.maxParticles = 400;
        main.startColor = new ParticleSystem.MinMaxGradient(
            new Color(0.45f, 0.95f, 1f, 0.95f), new Color(1f, 1f, 1f, 0.95f));
        var em = ps.emission;
        em.rateOverTime = 0f;
        if (bursting) em.SetBursts(new[] { new ParticleSystem.Burst(0f, 150) });
        var sh = ps.shape;
        sh.shapeType = ParticleSystemShapeType.Cone;
        sh.angle = bursting ? 38f : 12f;
        sh.radius = 0.95f;
        // Only the ends of each one's life are read
        var col = ps.colorOverLifetime;
        col.enabled = true;
        Gradient g2 = new();
        // Alpha goes 0 to 1 by 15% of each life, then back to 0 at the end.
        g2.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
            new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.15f), new GradientAlphaKey(0f, 1f) });
        col.color = g2;
        ps.GetComponent<ParticleSystemRenderer>().sharedMaterial = sparkMat;
        ps.Play();
        return ps;
    }

    /// <summary>The opening: the place bursts, motes come out towards you and the copy clears.</summary>
    private void Burst(Vector3 c, Vector3 f, float side)
    {
        if (sparkMat == null) return;
        // On layer 0 in the live world at the destination opening. Destroyed after 4 s, longer
        // than the longest 1.8 s particle life.
        ParticleSystem ps = Sparks(c, f * side, 0, true);
        UnityEngine.Object.Destroy(ps.gameObject, 4f);
    }

    /// <summary>A swirl painted from the place you are arriving at, between you and it, which is how
    /// a steady portal and this one split the two parts of itself.</summary>
    private void OpenSwirl(TeleportWorld dest, float side)
    {
        Transform v = dest == null ? null : dest.transform.Find("_target_found_red/WG_Vortex");
        if (v == null || coverMesh == null || coverMat == null) return;
        arrivalMat = new Material(coverMat);
        GameObject g = new("WG_ArrivalSwirl");
        arrival = g.transform;
        arrival.position = v.TransformPoint(coverMesh.bounds.center);
        // A negative side turns the swirl 180 degrees to face the other way out of the glass.
        arrival.rotation = v.rotation * (side < 0 ? Quaternion.Euler(0, 180, 0) : Quaternion.identity);
        arrivalScale = v.lossyScale;
        arrival.localScale = arrivalScale * 0.5f;
        GameObject mg = new("Mesh");
        mg.transform.SetParent(arrival, false);
        // Offset by the negative bounds centre so the arrival transform's pivot sits at the mesh
        // centre and the scale grows about it.
        mg.transform.localPosition = -coverMesh.bounds.center;
        mg.AddComponent<MeshFilter>().sharedMesh = coverMesh;
        MeshRenderer r = mg.AddComponent<MeshRenderer>();
        r.sharedMaterial = arrivalMat;
        r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        r.receiveShadows = false;
        Vortex.Window(arrivalMat, Preview.I == null ? null : Preview.I.Get(sourcePos, Preview.Day),
            Preview.I == null ? null : Preview.I.Get(sourcePos, Preview.Night));
        arrivalPhase = 6f;
    }

    /// <summary>The your-world swirl reforms from a burst as the player arrives, then stays for a moment.</summary>
    private void AnimateArrival(float t, float th)
    {
        if (arrival == null) return;
        // The arrival swirl is removed 0.6 s after u turns positive.
        if (th >= 0.6f) { DestroyArrival(); return; }
        arrivalPhase += Time.unscaledDeltaTime * (t < 0.6f ? 4.5f : 1.6f);
        arrivalMat.SetFloat("_Phase", arrivalPhase);
        arrivalMat.SetFloat("_Alive", Plugin.Alive.Value);
        arrivalMat.SetFloat("_Night", 1f - Preview.Dayness());
        // This one meets the player's own eye, so it stays the calmer of the two
        arrivalMat.SetFloat("_Rim", 1f);
        // Reveals in over the first moments, then goes out with the rest of it
        arrivalMat.SetFloat("_Window", Smooth(t / 0.45f) * (th > 0 ? 1f - Smooth(th / 0.4f) : 1f));
        arrivalMat.SetFloat("_Flash", Mathf.Clamp01(1f - t / 0.6f));
        // Grows from half to full size over 0.3 s.
        float grow = Mathf.Lerp(0.5f, 1f, Cubic(t / 0.3f));
        float fade = th > 0 ? 1f - Cubic(th / 0.6f) : 1f;
        arrival.localScale = arrivalScale * grow * fade;
    }

    private void DestroyArrival()
    {
        if (arrival != null) Destroy(arrival.gameObject);
        if (arrivalMat != null) Destroy(arrivalMat);
        arrival = null;
        arrivalMat = null;
    }

    private void DestroyCover()
    {
        if (coverLayer >= 0 && Camera.main != null && coverBitWasOn)
            Camera.main.cullingMask |= 1 << coverLayer;
        coverLayer = -1;
        if (cover != null) Destroy(cover);
        if (backMat != null) Destroy(backMat);
        foreach (Material m in copyMats) if (m != null) Destroy(m);
        copyMats.Clear();
        if (loadSparks != null) Destroy(loadSparks.gameObject);
        if (backMesh != null) Destroy(backMesh);
        cover = null;
        backMat = null;
        backMesh = null;
        coverCam = copyRoot = null;
        loadSparks = null;
    }

    // ----- the dive's own sound, which the native portal effect would otherwise play over it -----

    private static AudioClip Rush() => Sfx.Named("jump_rush.wav");
    private static AudioClip Boom() => Sfx.Named("jump_boom.wav");
    private static AudioClip Whoosh() => Sfx.Named("jump_whoosh.wav");

    private void Play(AudioClip clip, float volume, float pitch)
    {
        // No sound in batch mode.
        if (clip == null || Application.isBatchMode) return;
        GameObject go = new("WorldgateFxSound");
        go.transform.SetParent(transform, false);
        AudioSource s = go.AddComponent<AudioSource>();
        s.clip = clip;
        s.spatialBlend = 0f;
        s.pitch = pitch;
        s.outputAudioMixerGroup = humMixer;
        s.ignoreListenerPause = true;
        // Scaled by the sound setting relative to 0.56, then clamped to 1. With the setting at
        // 0.56 a volume of 0.9 plays at 0.9.
        s.volume = Mathf.Clamp01(volume * Plugin.SoundVolume.Value / 0.56f);
        s.Play();
        // Destroyed 0.2 s after the clip ends.
        Destroy(go, clip.length + 0.2f);
    }

    /// <summary>The destination you arrived at, found as the dive left you rather than wherever it is now.</summary>
    private TeleportWorld Arrival()
    {
        TeleportWorld best = null;
        // Only a source within arm's length is credited with the arrival, so somebody else
        // stepping into theirs cannot play their burst over your screen.
        float nearestSq = 6f * 6f;
        // Run on every Out frame. Only portal_network objects with a network object count, and the
        // nearest within 6 m wins. Returns null when none is that close, and OutPhase then ends
        // the dive.
        foreach (TeleportWorld tw in UnityEngine.Object.FindObjectsByType<TeleportWorld>(FindObjectsSortMode.None))
        {
            if (!tw.name.StartsWith(HousingPiece.PrefabName)) continue;
            if (tw.GetComponent<ZNetView>()?.GetZDO() == null) continue;
            // Squared distances compared with the squared limit, so no root is taken.
            float d = (tw.transform.position - player.transform.position).sqrMagnitude;
            if (d < nearestSq) { nearestSq = d; best = tw; }
        }
        return best;
    }

    /// <summary>
    /// <para>The fader never came back over a voyage: in this game it is the screen that hides the
    /// spot being entered, so handing the screen back mid-dive exposed the arrival point and made the
    /// background visible. Called after the vanilla pass, which is what puts the fader away.</para>
    /// <para>There are three fades stacked on the same screen, so hiding just one of them is not
    /// enough.</para>
    /// </summary>
    public static void ClearBlack(Hud hud)
    {
        if (inst == null || hud == null) return;
        // Acts only while diving in or holding, or while the cover still exists.
        if (!(inst.phase == Phase.In || inst.phase == Phase.Hold || inst.cover != null)) return;
        if (hud.m_loadingScreen != null) hud.m_loadingScreen.alpha = 0f;
        if (hud.m_teleportingProgress != null) hud.m_teleportingProgress.SetActive(false);
        if (hud.m_loadingProgress != null) hud.m_loadingProgress.SetActive(false);
    }
}
