// Stand-ins for the game's creatures and players: plain, lets the plug-in run; not the game.
// A character walks on flat ground by its control direction; a player also teleports with a
// loading pause.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
    private static readonly List<Character> s_characters = new List<Character>();

    protected ZNetView m_nview;
    private float m_health = 100f;
    private bool m_tamed;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (!s_characters.Contains(this)) s_characters.Add(this);
    }

    protected virtual void OnDestroy()
    {
        s_characters.Remove(this);
    }

    public static List<Character> GetAllCharacters()
    {
        return s_characters;
    }

    public bool IsPlayer()
    {
        return this is Player;
    }

    public bool IsDead()
    {
        return m_health <= 0f;
    }

    public bool IsTamed()
    {
        return m_tamed;
    }

    // Stand-in only: tames the creature (or lets it go wild again).
    public void SetTamed(bool tamed)
    {
        m_tamed = tamed;
        ZDO zdo = m_nview == null ? null : m_nview.GetZDO();
        if (zdo != null) zdo.Set("tamed", tamed ? 1 : 0);
    }

    // Shown on the local player's screen; other characters hear nothing.
    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (this != Player.m_localPlayer || MessageHud.instance == null) return;
        MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }

    // Keeps the shared object where the character stands, as the owner's sync does.
    protected void SyncTransform()
    {
        ZDO zdo = m_nview == null ? null : m_nview.GetZDO();
        if (zdo == null || !m_nview.IsOwner()) return;
        zdo.SetPosition(transform.position);
        zdo.SetRotation(transform.rotation);
    }

    // Moves over flat ground by a direction (length up to 1) at a speed, turning to face it.
    protected void Move(Vector3 dir, float speed, float dt)
    {
        dir.y = 0f;
        if (dir.sqrMagnitude < 1e-6f) return;
        if (dir.sqrMagnitude > 1f) dir = dir.normalized;
        Vector3 pos = transform.position + dir * speed * dt;
        pos.y = ZoneSystem.instance != null ? ZoneSystem.instance.GetSolidHeight(pos) : pos.y;
        transform.position = pos;
        transform.rotation = Quaternion.LookRotation(dir.normalized, Vector3.up);
    }
}

public class Humanoid : Character
{
    // Stand-in only: the names of the items carried (prefab names, e.g. "CopperOre").
    public List<string> m_inventory = new List<string>();

    // False while an item that may not pass through a portal is carried, unless all items may.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsTeleportable(bool allowAllItems)
    {
        if (allowAllItems) return true;
        foreach (string name in m_inventory)
        {
            GameObject prefab = ObjectDB.instance == null ? null : ObjectDB.instance.GetItemPrefab(name);
            ItemDrop item = prefab == null ? null : prefab.GetComponent<ItemDrop>();
            if (item != null && !item.m_itemData.m_shared.m_teleportable) return false;
        }
        return true;
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;

    private static readonly List<Player> s_players = new List<Player>();

    private const float WalkSpeed = 2f;
    private const float RunSpeed = 7f;
    // Seconds from the start of a teleport to arrival: a distant jump loads the far area.
    private const float NearTeleportTime = 2f;
    private const float DistantTeleportTime = 8f;
    private const float Arrived = 0.1f;

    private long m_playerID;
    private string m_playerName = "";
    private Vector3 m_moveDir;
    private bool m_run;
    private bool m_teleporting;
    private bool m_distantTeleport;
    private float m_teleportTimer;
    private Vector3 m_teleportTargetPos;
    private Quaternion m_teleportTargetRot;
    private bool m_walking;
    private Vector3 m_walkGoal;

    protected override void Awake()
    {
        base.Awake();
        if (!s_players.Contains(this)) s_players.Add(this);
        ZDO zdo = m_nview == null ? null : m_nview.GetZDO();
        if (zdo != null)
        {
            m_playerID = zdo.GetLong(ZDOVars.s_playerID, 0L);
            m_playerName = zdo.GetString("playerName", "");
        }
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    public static List<Player> GetAllPlayers()
    {
        return s_players;
    }

    public long GetPlayerID()
    {
        ZDO zdo = m_nview == null ? null : m_nview.GetZDO();
        return zdo == null ? m_playerID : zdo.GetLong(ZDOVars.s_playerID, m_playerID);
    }

    public string GetPlayerName()
    {
        return m_playerName;
    }

    // The player's identity, written into its shared object (the game does this at spawn).
    internal void SetIdentity(long playerID, string playerName)
    {
        m_playerID = playerID;
        m_playerName = playerName;
        ZDO zdo = m_nview == null ? null : m_nview.GetZDO();
        if (zdo == null) return;
        zdo.Set(ZDOVars.s_playerID, playerID);
        zdo.Set("playerName", playerName);
    }

    public bool IsTeleporting()
    {
        return m_teleporting;
    }

    // Starts a teleport: the player arrives after the load, and is teleporting until then.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        if (m_teleporting || IsDead()) return false;
        m_teleporting = true;
        m_distantTeleport = distantTeleport;
        m_teleportTimer = 0f;
        m_teleportTargetPos = pos;
        m_teleportTargetRot = rot;
        m_walking = false;
        m_moveDir = Vector3.zero;
        return true;
    }

    // What the player's controls ask for this frame; Update carries out the move.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold,
        bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun, bool dodge)
    {
        m_moveDir = movedir;
        m_run = run;
    }

    // Stand-in only: walks toward the spot, through SetControls each frame, until there.
    public void WalkTo(Vector3 goal)
    {
        m_walkGoal = goal;
        m_walking = true;
    }

    // Stand-in only: whether a WalkTo is still under way.
    public bool IsWalking()
    {
        return m_walking;
    }

    private void Update()
    {
        float dt = Time.deltaTime;
        if (m_teleporting)
        {
            UpdateTeleport(dt);
            SyncTransform();
            return;
        }
        if (m_walking)
        {
            Vector3 d = m_walkGoal - transform.position;
            d.y = 0f;
            float left = d.magnitude;
            if (left <= Arrived)
            {
                m_walking = false;
                SetControls(Vector3.zero, false, false, false, false, false, false, false, false, false, false, false);
            }
            else
            {
                // The last step is shortened so the walk ends on the spot. While text input is
                // open the player's controller takes no input, as the game's does.
                float step = WalkSpeed * dt;
                Vector3 dir = TextInput.IsVisible() ? Vector3.zero : d / left * Mathf.Min(1f, left / step);
                SetControls(dir, false, false, false, false, false, false, false, false, false, false, false);
            }
        }
        if (!IsDead()) Move(m_moveDir, m_run ? RunSpeed : WalkSpeed, dt);
        m_moveDir = Vector3.zero;
        SyncTransform();
        UpdatePeerPosition();
    }

    private void UpdateTeleport(float dt)
    {
        m_teleportTimer += dt;
        if (m_teleportTimer < NearTeleportTime) return;
        if (transform.position != m_teleportTargetPos)
        {
            transform.SetPositionAndRotation(m_teleportTargetPos, m_teleportTargetRot);
            UpdatePeerPosition();
        }
        if (m_distantTeleport && m_teleportTimer < DistantTeleportTime) return;
        m_teleporting = false;
    }

    // Another player's client reports where it stands to the server.
    private void UpdatePeerPosition()
    {
        if (this == m_localPlayer || ZNet.instance == null) return;
        ZDO zdo = m_nview == null ? null : m_nview.GetZDO();
        ZNetPeer peer = zdo == null ? null : ZNet.instance.GetPeer(zdo.m_uid.UserID);
        if (peer != null) peer.m_refPos = transform.position;
    }
}

public class MonsterAI : MonoBehaviour
{
    private const float FollowDistance = 3f;
    private const float Speed = 5f;

    private GameObject m_follow;
    private Character m_character;

    private void Awake()
    {
        m_character = GetComponent<Character>();
    }

    public GameObject GetFollowTarget()
    {
        return m_follow;
    }

    public void SetFollowTarget(GameObject go)
    {
        m_follow = go;
    }

    // Runs after its target while it is more than a few metres away.
    private void Update()
    {
        if (m_follow == null || m_character == null || m_character.IsDead()) return;
        Vector3 d = m_follow.transform.position - transform.position;
        d.y = 0f;
        float dist = d.magnitude;
        if (dist <= FollowDistance) return;
        float step = Mathf.Min(Speed * Time.deltaTime, dist - FollowDistance);
        Vector3 pos = transform.position + d / dist * step;
        pos.y = ZoneSystem.instance != null ? ZoneSystem.instance.GetSolidHeight(pos) : pos.y;
        transform.position = pos;
        transform.rotation = Quaternion.LookRotation(d / dist, Vector3.up);
        ZNetView view = GetComponent<ZNetView>();
        ZDO zdo = view == null ? null : view.GetZDO();
        if (zdo != null && view.IsOwner()) zdo.SetPosition(pos);
    }
}
