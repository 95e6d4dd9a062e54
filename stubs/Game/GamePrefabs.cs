// Stand-in for the game's prefabs (its wooden portal, the ward, the player, a tame companion and
// a few items): plain, lets the plug-in run; not the game's assets. Built once per world under
// the scene's inactive holder.
using UnityEngine;

internal static class GamePrefabs
{
    private static GameObject Child(Transform parent, string name)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(parent, false);
        return go;
    }

    // A plain quad mesh standing for a model.
    private static Mesh Quad(string name, float width, float height)
    {
        Mesh mesh = new Mesh();
        mesh.name = name;
        float w = width / 2f;
        mesh.vertices = new[] { new Vector3(-w, 0f, 0f), new Vector3(w, 0f, 0f), new Vector3(w, height, 0f), new Vector3(-w, height, 0f) };
        mesh.uv = new[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(0f, 1f) };
        mesh.triangles = new[] { 0, 2, 1, 0, 3, 2 };
        mesh.RecalculateBounds();
        return mesh;
    }

    // A soft looping hum: a low tone with a slow swell, one second long.
    private static AudioClip Hum(string name)
    {
        const int rate = 22050;
        AudioClip clip = AudioClip.Create(name, rate, 1, rate, false);
        float[] data = new float[rate];
        for (int i = 0; i < rate; i++)
        {
            float t = i / (float)rate;
            data[i] = 0.25f * Mathf.Sin(2f * Mathf.PI * 110f * t) * (0.8f + 0.2f * Mathf.Sin(2f * Mathf.PI * t));
        }
        clip.SetData(data, 0);
        return clip;
    }

    // The game's wooden portal, with the child layout the plug-in reads.
    internal static GameObject Portal(Transform holder)
    {
        GameObject root = Child(holder, "portal_wood");
        root.AddComponent<ZNetView>();
        WearNTear wear = root.AddComponent<WearNTear>();
        TeleportWorld portal = root.AddComponent<TeleportWorld>();
        Piece piece = root.AddComponent<Piece>();
        piece.m_name = "$piece_portal";
        piece.m_description = "$piece_portal_description";

        // The model, lying as it came from the modelling tool.
        GameObject model = Child(Child(root.transform, "New").transform, "small_portal");
        model.transform.localRotation = Quaternion.Euler(-90f, 0f, 0f);
        model.AddComponent<MeshFilter>().sharedMesh = Quad("small_portal", 3f, 3.2f);
        Material wood = new Material(Shader.Find("Standard"));
        wood.name = "portal_wood";
        model.AddComponent<MeshRenderer>().sharedMaterial = wood;

        // The trigger the player walks into: a hull and two floor boxes.
        GameObject trigger = Child(root.transform, "Mesh collider");
        trigger.transform.localRotation = Quaternion.Euler(-90f, 0f, 0f);
        trigger.AddComponent<MeshCollider>().sharedMesh = Quad("small_portal_collider", 3f, 3.2f);
        BoxCollider front = trigger.AddComponent<BoxCollider>();
        front.size = new Vector3(3f, 0.2f, 0.6f);
        front.center = new Vector3(0f, 0.1f, 0.4f);
        BoxCollider back = trigger.AddComponent<BoxCollider>();
        back.size = new Vector3(3f, 0.2f, 0.6f);
        back.center = new Vector3(0f, 0.1f, -0.4f);

        // The wreckage left when it breaks.
        GameObject wreck = Child(root.transform, "portal_destruction");
        Child(wreck.transform, "plank_0");
        Child(wreck.transform, "plank_1");
        wear.m_autoCreateFragments = true;
        wear.m_fragmentRoots = new[] { model };

        // The effect shown while the portal has a target and someone is near.
        GameObject fx = Child(root.transform, "_target_found_red");
        fx.transform.localPosition = new Vector3(0f, 1.5f, 0f);
        EffectFade fade = fx.AddComponent<EffectFade>();
        ParticleSystem smoke = Child(fx.transform, "Particle System").AddComponent<ParticleSystem>();
        var main = smoke.main;
        main.loop = true;
        main.playOnAwake = false;
        main.maxParticles = 200;
        var emission = smoke.emission;
        emission.rateOverTime = 30f;
        Light light = Child(fx.transform, "Point light").AddComponent<Light>();
        light.type = LightType.Point;
        light.color = new Color(1f, 0.35f, 0.2f);
        light.intensity = 2f;
        light.range = 6f;
        AudioSource sfx = Child(fx.transform, "SFX").AddComponent<AudioSource>();
        sfx.clip = Hum("portal_hum");
        sfx.loop = true;
        sfx.playOnAwake = false;
        sfx.volume = 0.6f;
        sfx.spatialBlend = 1f;
        fade.m_fadeDuration = 1f;
        portal.m_target_found = fade;

        // Played once when it finds its target: a burst of sparks and a sound.
        portal.m_connected.m_effectPrefabs = new[]
        {
            new EffectList.EffectData { m_prefab = Sparks(holder) },
            new EffectList.EffectData { m_prefab = ConnectSound(holder) },
        };
        return root;
    }

    private static GameObject Sparks(Transform holder)
    {
        GameObject go = Child(holder, "vfx_portal_connected");
        ParticleSystem ps = go.AddComponent<ParticleSystem>();
        var main = ps.main;
        main.loop = false;
        main.playOnAwake = true;
        main.maxParticles = 50;
        return go;
    }

    private static GameObject ConnectSound(Transform holder)
    {
        GameObject go = Child(holder, "sfx_portal_connected");
        AudioSource source = go.AddComponent<AudioSource>();
        source.clip = Hum("portal_connected");
        source.playOnAwake = true;
        source.loop = false;
        source.volume = 0.8f;
        return go;
    }

    // The ward: keeps those it does not permit from using what stands inside its radius.
    internal static GameObject Ward(Transform holder)
    {
        GameObject root = Child(holder, "guard_stone");
        root.AddComponent<ZNetView>();
        root.AddComponent<WearNTear>();
        Piece piece = root.AddComponent<Piece>();
        piece.m_name = "$piece_guardstone";
        PrivateArea area = root.AddComponent<PrivateArea>();
        area.m_radius = 32f;
        return root;
    }

    internal static GameObject PlayerPrefab(Transform holder)
    {
        GameObject root = Child(holder, "Player");
        root.AddComponent<ZNetView>();
        root.AddComponent<Player>();
        return root;
    }

    // A creature that can be tamed and follow a player.
    internal static GameObject Companion(Transform holder)
    {
        GameObject root = Child(holder, "Companion");
        root.AddComponent<ZNetView>();
        root.AddComponent<Character>();
        root.AddComponent<MonsterAI>();
        return root;
    }

    // The hammer: its build table lists the portal and the ward.
    internal static GameObject Hammer(Transform holder)
    {
        GameObject root = Item(holder, "Hammer", true);
        PieceTable table = Child(root.transform, "_HammerPieceTable").AddComponent<PieceTable>();
        table.m_pieces.Add(holder.Find("portal_wood").gameObject);
        table.m_pieces.Add(holder.Find("guard_stone").gameObject);
        root.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = table;
        return root;
    }

    internal static GameObject Item(Transform holder, string name, bool teleportable)
    {
        GameObject root = Child(holder, name);
        root.AddComponent<ZNetView>();
        ItemDrop item = root.AddComponent<ItemDrop>();
        item.m_itemData.m_shared.m_teleportable = teleportable;
        return root;
    }
}
