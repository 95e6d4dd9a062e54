// Stand-ins for the game's portal and its effects: plain, lets the plug-in run; not the game.
using System;
using System.Runtime.CompilerServices;
using Splatform;
using UnityEngine;

[Serializable]
public class EffectList
{
    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];
}

// Fades a group of particles, lights and sounds in and out.
public class EffectFade : MonoBehaviour
{
    public float m_fadeDuration = 1f;

    private ParticleSystem[] m_particles = new ParticleSystem[0];
    private Light[] m_lights = new Light[0];
    private AudioSource[] m_sources = new AudioSource[0];
    private float[] m_volumes = new float[0];
    private bool m_active;
    private float m_intensity;

    private void Awake()
    {
        m_particles = GetComponentsInChildren<ParticleSystem>(true);
        m_lights = GetComponentsInChildren<Light>(true);
        m_sources = GetComponentsInChildren<AudioSource>(true);
        m_volumes = new float[m_sources.Length];
        for (int i = 0; i < m_sources.Length; i++)
        {
            m_volumes[i] = m_sources[i].volume;
            m_sources[i].volume = 0f;
            m_sources[i].Stop();
        }
        foreach (ParticleSystem ps in m_particles) ps.Stop(false);
        foreach (Light light in m_lights) light.enabled = false;
        m_active = false;
        m_intensity = 0f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetActive(bool active)
    {
        if (m_active == active) return;
        m_active = active;
        if (active)
        {
            foreach (ParticleSystem ps in m_particles) if (ps != null) ps.Play();
            foreach (Light light in m_lights) if (light != null) light.enabled = true;
            foreach (AudioSource source in m_sources) if (source != null && !source.isPlaying) source.Play();
        }
        else
        {
            foreach (ParticleSystem ps in m_particles) if (ps != null) ps.Stop(false);
        }
    }

    private void Update()
    {
        float step = m_fadeDuration <= 0f ? 1f : Time.deltaTime / m_fadeDuration;
        m_intensity = Mathf.MoveTowards(m_intensity, m_active ? 1f : 0f, step);
        for (int i = 0; i < m_sources.Length; i++)
        {
            if (m_sources[i] != null) m_sources[i].volume = m_volumes[i] * m_intensity;
        }
        if (!m_active && m_intensity <= 0f)
        {
            foreach (Light light in m_lights) if (light != null && light.enabled) light.enabled = false;
            foreach (AudioSource source in m_sources) if (source != null && source.isPlaying) source.Stop();
        }
    }
}

public class TeleportWorld : MonoBehaviour
{
    // A player this close opens the effect of a connected portal.
    public float m_activationRange = 5f;
    // How far in front of the far portal the traveller comes out.
    public float m_exitDistance = 1.5f;
    public Color m_colorUnconnected = new Color(0.2f, 0.2f, 0.2f, 1f);
    public Color m_colorTargetfound = new Color(1f, 1f, 1f, 1f);
    public EffectFade m_target_found;
    // Played once when the portal finds its target.
    public EffectList m_connected = new EffectList();

    private ZNetView m_nview;
    private Color m_color;
    private bool m_hadTarget;
    private bool m_playerInside;

    // The local player steps into the portal within this distance (on the ground).
    private const float StepInRange = 1f;
    private const int TagLimit = 10;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || m_nview.GetZDO() == null)
        {
            enabled = false;
            return;
        }
        if (m_target_found == null)
        {
            Transform fx = transform.Find("_target_found_red");
            m_target_found = fx == null ? null : fx.GetComponent<EffectFade>();
        }
        m_nview.Register<string, string>("RPC_SetTag", RPC_SetTag);
        m_color = m_colorUnconnected;
    }

    // Connected to another portal that still exists.
    private bool TargetFound()
    {
        ZDO zdo = m_nview == null ? null : m_nview.GetZDO();
        if (zdo == null) return false;
        ZDOID target = zdo.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal);
        return !target.IsNone() && ZDOMan.instance.GetZDO(target) != null;
    }

    private void Update()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        bool target = TargetFound();
        if (target && !m_hadTarget) PlayConnected();
        m_hadTarget = target;
        // This stub only stores the colour and never applies it to a renderer or light, while the
        // game's portal shows its connected or unconnected colour on the portal itself.
        m_color = target ? m_colorTargetfound : m_colorUnconnected;

        bool near = false;
        foreach (Player p in Player.GetAllPlayers())
        {
            if (p != null && Vector3.Distance(p.transform.position, transform.position) <= m_activationRange) near = true;
        }
        if (m_target_found != null) m_target_found.SetActive(target && near);

        // Stepping in: once each time the local player walks into the portal.
        Player local = Player.m_localPlayer;
        // Stepping in is measured here each frame from the local player's distance, and Teleport
        // is called directly; in the game, a trigger collider on the portal starts the teleport
        // when a player enters it.
        bool inside = false;
        if (local != null)
        {
            Vector3 d = local.transform.position - transform.position;
            inside = d.x * d.x + d.z * d.z <= StepInRange * StepInRange && Mathf.Abs(d.y) < 2f;
        }
        if (inside && !m_playerInside && !local.IsTeleporting()) Teleport(local);
        m_playerInside = inside;
    }

    private void PlayConnected()
    {
        if (m_connected == null || m_connected.m_effectPrefabs == null) return;
        foreach (EffectList.EffectData effect in m_connected.m_effectPrefabs)
        {
            if (effect == null || effect.m_prefab == null) continue;
            GameObject go = Instantiate(effect.m_prefab, transform.position, transform.rotation);
            Destroy(go, 3f);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid human, bool hold)
    {
        if (hold) return false;
        if (!PrivateArea.CheckAccess(transform.position, 0f, true, false))
        {
            human.Message(MessageHud.MessageType.Center, "$piece_noaccess");
            return true;
        }
        TextInput input = TextInput.Instance;
        if (input != null) input.RequestText(this, "$piece_portal_tag", TagLimit);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        if (!PrivateArea.CheckAccess(transform.position, 0f, false, false))
            return Localization.instance.Localize("$piece_noaccess");
        string state = TargetFound() ? "$piece_portal_target_found" : "$piece_portal_target_none";
        return Localization.instance.Localize("$piece_portal $piece_portal_tag: \"" + GetText() + "\"  [" + state + "]\n" +
            "[<color=yellow><b>$KEY_Use</b></color>] $piece_portal_settag");
    }

    public string GetText()
    {
        ZDO zdo = m_nview == null ? null : m_nview.GetZDO();
        return zdo == null ? "" : zdo.GetString(ZDOVars.s_tag, "");
    }

    // Asks the portal's owner to take the new tag, naming who wrote it.
    public void SetText(string text)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        string author = PlatformManager.DistributionPlatform?.LocalUser?.PlatformUserID.ToString() ?? "";
        m_nview.InvokeRPC("RPC_SetTag", text, author);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_SetTag(long sender, string tag, string authorId)
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        if (GetText() == tag) return;
        ZDO zdo = m_nview.GetZDO();
        zdo.Set(ZDOVars.s_tag, tag);
        zdo.Set(ZDOVars.s_tagauthor, authorId);
    }

    // Sends the player to the connected portal, unless it carries what may not pass.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Teleport(Player player)
    {
        if (player == null || !TargetFound()) return;
        if (!player.IsTeleportable(false))
        {
            player.Message(MessageHud.MessageType.Center, "$msg_noteleport");
            return;
        }
        ZDO target = ZDOMan.instance.GetZDO(m_nview.GetZDO().GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal));
        if (target == null) return;
        Quaternion rot = target.GetRotation();
        Vector3 pos = target.GetPosition() + rot * Vector3.forward * m_exitDistance;
        player.TeleportTo(pos, rot, true);
    }
}
