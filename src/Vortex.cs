using HarmonyLib;
using UnityEngine;

namespace Worldgate
{
    // The swirl in one of our Portals: its own copy of the vortex material, the picture of the far
    // side, the mist and the portal's sounds, all following whether the portal's effect is open.
    internal sealed class Vortex : MonoBehaviour
    {
        // Set by HousingPiece; built at rate 0, so the mist comes only from here.
        public ParticleSystem Mist, MistEdge;

        // The normal rates, per second (see BuildMist and BuildEdgeMist).
        private const float MistRate = 40f, EdgeRate = 10f;
        private const float LookEvery = 1f;
        private const float WindowFade = 0.5f;

        private TeleportWorld portal;
        private EffectFade fade;
        private Material mat;
        private PortalSound sound;
        // The state EffectFade.SetActive was last left in, after the arrival lock had its say.
        internal bool Open;
        private bool pictured;
        private float window;
        private float nextLook;
        private float arrivalUntil = -1f;
        private Vector3 arrivalFrom;

        private void Awake()
        {
            portal = GetComponentInParent<TeleportWorld>();
            fade = GetComponentInParent<EffectFade>();
            // A copy, so the values set here never reach the bundle's material, which every piece
            // shares. Dive copies this one in turn.
            Renderer r = GetComponent<Renderer>();
            mat = new Material(r.sharedMaterial);
            r.sharedMaterial = mat;
        }

        // In Start, once the effect has gathered its own sources in Awake, so ours are not faded
        // with them.
        private void Start()
        {
            AudioSource sfx = transform.parent.Find("SFX")?.GetComponent<AudioSource>();
            if (sfx != null) sound = PortalSound.Create(sfx);
        }

        private void OnDestroy()
        {
            if (mat != null) Destroy(mat);
        }

        // Sets the two pictures of the far side on a vortex material; either may be null.
        public static void Window(Material mat, Texture2D day, Texture2D night)
        {
            mat.SetTexture("_DayTex", day);
            mat.SetTexture("_NightTex", night);
        }

        // Someone is on the way here from `from`: the portal stands open for `seconds` showing where
        // they come from, then ArrivalLock's hold takes over.
        public void OpenForArrival(Vector3 from, float seconds)
        {
            arrivalFrom = from;
            arrivalUntil = Time.time + seconds;
            nextLook = 0f;
            if (fade != null) fade.SetActive(true);
        }

        // Held open by VortexFollowsEffect meanwhile.
        internal bool Arriving => Time.time < arrivalUntil;

        // LateUpdate, so the game's own SetActive of this frame has already been made.
        private void LateUpdate()
        {
            if (Time.time >= nextLook)
            {
                nextLook = Time.time + LookEvery;
                Look();
            }
            window = Mathf.MoveTowards(window, Open && pictured ? 1f : 0f, Time.deltaTime / WindowFade);
            mat.SetFloat("_Phase", Time.time);
            mat.SetFloat("_Alive", Plugin.Alive.Value);
            mat.SetFloat("_Night", 1f - Preview.Dayness());
            mat.SetFloat("_Window", window);
            Emit(Mist, Open ? MistRate * Plugin.MistAmount.Value : 0f);
            Emit(MistEdge, Open ? EdgeRate * Plugin.MistEdgeAmount.Value : 0f);
            if (sound != null) sound.Tick(Open);
        }

        // The far side's pictures: where an arrival comes from, else where the portal leads.
        private void Look()
        {
            Vector3 at = Arriving ? arrivalFrom : Destination();
            Texture2D day = null, night = null;
            if (at != Vector3.zero && Preview.I != null)
            {
                day = Preview.I.Get(at, Preview.Day);
                night = Preview.I.Get(at, Preview.Night);
            }
            pictured = day != null || night != null;
            Window(mat, day, night);
        }

        // The connected portal's position, else the stored target; zero for none.
        private Vector3 Destination()
        {
            ZDO z = portal == null ? null : portal.GetComponent<ZNetView>()?.GetZDO();
            if (z == null) return Vector3.zero;
            ZDO d = ZDOMan.instance.GetZDO(z.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal));
            return d != null ? d.GetPosition() : z.GetVec3(Net.TargetPos, Vector3.zero);
        }

        private static void Emit(ParticleSystem ps, float rate)
        {
            if (ps == null) return;
            var e = ps.emission;
            e.rateOverTime = rate;
            if (rate > 0f && !ps.isPlaying) ps.Play();
        }
    }

    // Holds the effect open while an arrival is announced, and hands the vortex the state the effect
    // is left in once KeepArrivalShut has had its say.
    [HarmonyPatch(typeof(EffectFade), nameof(EffectFade.SetActive))]
    internal static class VortexFollowsEffect
    {
        private static void Prefix(EffectFade __instance, ref bool active, out Vortex __state)
        {
            __state = __instance.GetComponentInChildren<Vortex>(true);
            if (__state != null && __state.Arriving) active = true;
        }

        private static void Postfix(bool active, Vortex __state)
        {
            if (__state != null) __state.Open = active;
        }
    }
}
