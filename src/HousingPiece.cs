/*
 * Builds a custom portal piece by cloning the game's wooden portal prefab and swapping in a mesh,
 * collision hull and materials from an asset bundle beside the plugin. It also adds a vortex plane
 * and two smoke particle systems built in code. Three Harmony postfixes wire it in.
 * ZNetScene.Awake registers the prefab in the scene's prefab list and hash dictionary, then adds
 * it to the hammer. ObjectDB.Awake repeats the hammer step, and Game.Awake adds its hash to the
 * game's portal hashes. The prefab and icon are cached statically, so construction runs once, and
 * a failed build is retried at the next ZNetScene.Awake.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace Worldgate
{
    // The housing portal itself: a clone of the vanilla portal.
    internal static class HousingPiece
    {
        public const string PrefabName = "portal_network";
        /// <summary>
        /// Keys the piece both in ZNetScene's named-prefab dictionary and in Game.PortalPrefabHash,
        /// so renaming PrefabName changes the key every lookup uses.
        /// </summary>
        public static readonly int Hash = StringExtensionMethods.GetStableHashCode(PrefabName);

        /// <summary>
        /// Stays null until Ensure finishes every step; AddToHammer checks it to know whether there
        /// is anything to add.
        /// </summary>
        private static GameObject prefab;
        private static Sprite icon;

        /// <summary>
        /// Reflection handle to a private dictionary; Register reads it through a null-conditional,
        /// so a missing field skips that registration instead of throwing.
        /// </summary>
        private static readonly FieldInfo Named = AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs");

        // Built once from the vanilla portal prefab, with the model swapped for the bundled mesh. Inert in its own
        // container until placed.
        private static GameObject Ensure()
        {
            // Later Register calls reuse the cached prefab, so the bundle is loaded and the clone
            // built only once per session.
            if (prefab != null) return prefab;

            // Needs the scene already awake to find the vanilla portal; on failure prefab stays
            // null and the next Register tries again.
            GameObject vanilla = ZNetScene.instance == null ? null : ZNetScene.instance.GetPrefab("portal_wood");
            string bundlePath = Path.Combine(Path.GetDirectoryName(Plugin.Instance.Info.Location), "portalnetwork.bundle");
            if (vanilla == null || !File.Exists(bundlePath))
            {
                Plugin.Log.LogWarning("Portal Network piece not built: vanilla portal or " + bundlePath + " missing");
                return null;
            }
            AssetBundle assets = AssetBundle.LoadFromFile(bundlePath);
            if (assets == null)
            {
                Plugin.Log.LogWarning("Portal Network bundle did not load: " + bundlePath);
                return null;
            }
            Mesh mesh = assets.LoadAsset<Mesh>("WG_Visual");
            Mesh hull = assets.LoadAsset<Mesh>("WG_Collision");
            Material housing = assets.LoadAsset<Material>("WG_Housing");
            Mesh plate = assets.LoadAsset<Mesh>("WG_Plane");
            Material vortex = assets.LoadAsset<Material>("WG_Vortex");
            Material smoke = assets.LoadAsset<Material>("WG_Mist");
            // Unload(false) releases the bundle file but keeps the assets already loaded from it
            // alive for the clone.
            assets.Unload(false);
            if (mesh == null || hull == null || housing == null || plate == null || vortex == null || smoke == null)
            {
                Plugin.Log.LogWarning("Portal Network bundle is missing its mesh or material");
                return null;
            }
            // Falls back to the Standard shader when the bundled shader is absent or unsupported
            // on the running graphics platform.
            if (housing.shader == null || !housing.shader.isSupported) housing.shader = Shader.Find("Standard");

            GameObject holder = new GameObject("worldgate_prefabs");
            holder.SetActive(false);
            // Keeps the template alive across scene loads, because the static prefab field would
            // otherwise point at a destroyed object.
            Object.DontDestroyOnLoad(holder);
            GameObject clone = Object.Instantiate(vanilla, holder.transform);
            clone.name = PrefabName;

            Transform model = clone.transform.Find("New/small_portal");
            model.GetComponent<MeshFilter>().sharedMesh = mesh;
            model.GetComponent<MeshRenderer>().sharedMaterial = housing;
            // Identity rotation so the bundled mesh is shown in its own orientation, not the
            // vanilla model's.
            model.localRotation = Quaternion.identity;

            // The trigger: the invisible Mesh collider. Swap the mesh and fit the boxes to the new hull.
            Transform trigger = clone.transform.Find("Mesh collider");
            trigger.localRotation = Quaternion.identity;
            trigger.GetComponent<MeshCollider>().sharedMesh = hull;
            foreach (BoxCollider box in trigger.GetComponents<BoxCollider>())
            {
                // A 0.1-tall box centred 0.05 up has its bottom at the trigger's local origin
                // (0.05 − 0.1/2 = 0), so it sits flush on the floor.
                box.size = new Vector3(3.5f, 0.1f, 0.85f);
                box.center = new Vector3(0f, 0.05f, 0f);
            }

            // No fragments, and none of the wreckage the clone ships with (portal_destruction).
            WearNTear wear = clone.GetComponent<WearNTear>();
            wear.m_autoCreateFragments = false;
            wear.m_fragmentRoots = new GameObject[0];
            // DestroyImmediate removes the child at once, so nothing later in this build can still
            // find it.
            Object.DestroyImmediate(clone.transform.Find("portal_destruction").gameObject);

            TeleportWorld teleport = clone.GetComponent<TeleportWorld>();
            // The config value is read once here; changing it after the prefab is built does not
            // affect this prefab.
            teleport.m_activationRange = Plugin.OpenRange.Value;

            // Of the connected effects, keep only those that carry no particle system.
            if (teleport.m_connected != null && teleport.m_connected.m_effectPrefabs != null)
            {
                // Entries whose prefab is null are also dropped. For example, three effects of
                // which one holds a particle system leave two.
                teleport.m_connected.m_effectPrefabs = System.Array.FindAll(teleport.m_connected.m_effectPrefabs,
                    e => e.m_prefab != null && e.m_prefab.GetComponentInChildren<ParticleSystem>(true) == null);
            }

            // Both states tint the one mesh: grey at rest, bright once a target is found.
            teleport.m_colorUnconnected = new Color(0.35f, 0.35f, 0.35f, 1f);
            // Components above 1 give an HDR over-bright tint rather than plain white.
            teleport.m_colorTargetfound = new Color(2.5f, 2.5f, 2.5f, 1f);

            // The vortex, the light tweak and both mists all hang under this child.
            Transform plane = clone.transform.Find("_target_found_red");
            Object.DestroyImmediate(plane.Find("Particle System").gameObject); // the vanilla smoke

            // The lit portal's light, tinted blue.
            Light glow = plane.Find("Point light")?.GetComponent<Light>();
            if (glow != null) glow.color = new Color(0.25f, 0.65f, 1f);

            // The vortex: the bundled plane with its animated material, a child of the plane, casting no shadows.
            GameObject fx = new GameObject("WG_Vortex");
            // worldPositionStays false keeps the vortex at the plane's origin with its local
            // rotation and scale.
            fx.transform.SetParent(plane, false);
            fx.AddComponent<MeshFilter>().sharedMesh = plate;
            MeshRenderer render = fx.AddComponent<MeshRenderer>();
            render.sharedMaterial = vortex;
            render.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            render.receiveShadows = false;
            // The Vortex component receives both mist systems built below.
            Vortex swirl = fx.AddComponent<Vortex>();

            // The smoke: assembled in code.

            swirl.Mist = BuildMist(plane, smoke);
            swirl.MistEdge = BuildEdgeMist(plane, smoke);

            Piece piece = clone.GetComponent<Piece>();
            Tr.Load(null);
            piece.m_name = "$wg_piece";
            piece.m_description = "$wg_piece_desc";
            piece.m_icon = Icon();

            // Assigned only after every step succeeded; each early return happens before the
            // holder is made.
            prefab = clone;
            Plugin.Log.LogInfo("Portal Network piece built: " + PrefabName);
            return prefab;
        }

        // The smoke at the portal's feet: a flat disc of fog just above the floor.

        private static ParticleSystem BuildMist(Transform parent, Material mat)
        {
            GameObject go = new GameObject("WG_Mist");
            go.transform.SetParent(parent, false);
            // Sits 0.15 above and 0.05 in front of the plane's origin.
            go.transform.localPosition = new Vector3(0f, 0.15f, 0.05f);

            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            // Stopped and cleared right away, so the system starts empty before it is configured.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            var main = ps.main;
            main.loop = true;
            main.playOnAwake = true;
            main.startLifetime = new ParticleSystem.MinMaxCurve(6f, 9f);
            main.startSpeed = 0f;
            main.startSize = new ParticleSystem.MinMaxCurve(0.4f, 0.7f);
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            // World simulation leaves emitted particles where they were born if the portal moves.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = 300;
            main.startColor = Color.white;

            var emission = ps.emission;
            // With a zero rate the system emits nothing over time by itself; particles appear only
            // through explicit emission on the returned system.
            emission.rateOverTime = 0f;

            // The disc flat on the floor, flattened to 3cm tall.
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.scale = new Vector3(0.9f, 0.03f, 0.1f);

            // Drifting sideways and forward, slowing with age.
            var vel = ps.velocityOverLifetime;
            vel.enabled = true;
            vel.space = ParticleSystemSimulationSpace.Local;
            vel.x = new ParticleSystem.MinMaxCurve(-0.35f, 0.35f);
            vel.y = new ParticleSystem.MinMaxCurve(0f, 0.02f);     // a faint lift off the floor, never up into the air
            vel.z = new ParticleSystem.MinMaxCurve(0.1f, 0.7f);
            // Speed multiplier falls from 1 to 0.3 over life. For example, a particle drawn at z
            // 0.7 is moving 0.21 m/s at the end.
            vel.speedModifier = new ParticleSystem.MinMaxCurve(1f,
                new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(1f, 0.3f)));

            var noise = ps.noise;
            noise.enabled = true;
            noise.strength = 0.15f;
            noise.frequency = 0.4f;
            noise.scrollSpeed = 0.1f;
            noise.damping = true;

            var force = ps.forceOverLifetime;
            force.enabled = true;
            force.space = ParticleSystemSimulationSpace.World;

            // A gentle swirl.
            var rot = ps.rotationOverLifetime;
            rot.enabled = true;
            // Spin between −0.3 and 0.3 radians per second, chosen per particle.
            rot.z = new ParticleSystem.MinMaxCurve(-0.3f, 0.3f);

            // Grows with age, fading in and out.
            var size = ps.sizeOverLifetime;
            size.enabled = true;
            // Scales start size from 0.8 to 1.4 times, so a 0.5 particle grows from 0.4 to 0.7.
            size.size = new ParticleSystem.MinMaxCurve(1f,
                new AnimationCurve(new Keyframe(0f, 0.8f), new Keyframe(1f, 1.4f)));

            var col = ps.colorOverLifetime;
            col.enabled = true;
            Gradient grad = new Gradient();
            grad.SetKeys(
                new[] { new GradientColorKey(new Color(0.5f, 0.95f, 1f), 0f),
                        new GradientColorKey(new Color(0.55f, 0.8f, 0.92f), 0.3f),
                        new GradientColorKey(new Color(0.66f, 0.77f, 0.85f), 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(0.375f, 0.1f), new GradientAlphaKey(0.24f, 0.55f), new GradientAlphaKey(0f, 1f) });
            col.color = grad;

            var ren = go.GetComponent<ParticleSystemRenderer>();
            ren.renderMode = ParticleSystemRenderMode.Billboard;
            // This sets the value on the shared Material object, which Ensure also passes to
            // BuildEdgeMist afterwards, so the edge ring renders with it too.
            mat.SetFloat("_Strength", 1.5f);
            ren.sharedMaterial = mat;
            ren.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            ren.receiveShadows = false;
            return ps;
        }

        // A ring of smoke floating high on the archway.
        private static ParticleSystem BuildEdgeMist(Transform parent, Material mat)
        {
            GameObject go = new GameObject("WG_MistEdge");
            go.transform.SetParent(parent, false);
            // Raised 1.9 above the plane's origin, near the top of the arch.
            go.transform.localPosition = new Vector3(0f, 1.9f, 0f);

            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            var main = ps.main;
            main.loop = true;
            main.playOnAwake = true;
            main.startLifetime = new ParticleSystem.MinMaxCurve(3f, 5f);
            main.startSpeed = 0f;
            main.startSize = new ParticleSystem.MinMaxCurve(0.3f, 0.6f);
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            // Capped at 40 particles, far fewer than the floor mist's 300.
            main.maxParticles = 40;
            main.startColor = Color.white;

            var emission = ps.emission;
            // As with the floor mist, a zero rate leaves emission to explicit calls.
            emission.rateOverTime = 0f;

            // An open ring, tilted forward.
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Circle;
            shape.radius = 1.08f;
            shape.radiusThickness = 0f; // shell, not filled
            // A 260° arc leaves a 100° gap in the ring.
            shape.arc = 260f;
            shape.rotation = new Vector3(0f, 0f, -40f); // forward-tilted
            // Y scale 1.2 stretches the 1.08 radius to about 1.30 vertically.
            shape.scale = new Vector3(1f, 1.2f, 1f); // a slight oval
            shape.randomDirectionAmount = 0f; // particles stay in the plane

            // Drifting up and out.
            var vel = ps.velocityOverLifetime;
            vel.enabled = true;
            vel.space = ParticleSystemSimulationSpace.Local;
            vel.x = new ParticleSystem.MinMaxCurve(0f);
            vel.y = new ParticleSystem.MinMaxCurve(0.02f, 0.1f);
            vel.z = new ParticleSystem.MinMaxCurve(0.05f, 0.3f);

            var force = ps.forceOverLifetime;
            force.enabled = true;
            force.space = ParticleSystemSimulationSpace.World;

            var rot = ps.rotationOverLifetime;
            rot.enabled = true;
            // Spin between −0.4 and 0.4 radians per second.
            rot.z = new ParticleSystem.MinMaxCurve(-0.4f, 0.4f);

            // Grows and fades with age.
            var size = ps.sizeOverLifetime;
            size.enabled = true;
            // Scales start size from 0.6 to 1.3 times over life.
            size.size = new ParticleSystem.MinMaxCurve(1f,
                new AnimationCurve(new Keyframe(0f, 0.6f), new Keyframe(1f, 1.3f)));

            var col = ps.colorOverLifetime;
            col.enabled = true;
            Gradient grad = new Gradient();
            grad.SetKeys(
                new[] { new GradientColorKey(new Color(0.6f, 1f, 1f), 0f),
                        new GradientColorKey(new Color(0.45f, 0.85f, 1f), 0.4f),
                        new GradientColorKey(new Color(0.62f, 0.76f, 0.86f), 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(0.3f, 0.15f), new GradientAlphaKey(0.18f, 0.6f), new GradientAlphaKey(0f, 1f) });
            col.color = grad;

            var ren = go.GetComponent<ParticleSystemRenderer>();
            ren.renderMode = ParticleSystemRenderMode.Billboard;
            ren.sharedMaterial = mat;
            ren.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            ren.receiveShadows = false;
            return ps;
        }

        /// <summary>
        /// Builds the piece icon once and caches it in icon for later calls.
        /// </summary>
        private static Sprite Icon()
        {
            if (icon != null) return icon;
            const int size = 128;
            // The resource holds raw pixels with no header. For 128×128 RGBA32 without mipmaps,
            // LoadRawTextureData needs exactly 128 × 128 × 4 = 65,536 bytes.
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("piece_icon.rgba"))
            using (MemoryStream ms = new MemoryStream())
            {
                stream.CopyTo(ms);
                Texture2D texture = new Texture2D(size, size, TextureFormat.RGBA32, false);
                texture.wrapMode = TextureWrapMode.Clamp;
                texture.LoadRawTextureData(ms.ToArray());
                texture.Apply(false);
                // Covers the whole texture with the pivot at its centre; the assignment also fills
                // the cache.
                return icon = Sprite.Create(texture, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f));
            }
        }

        // Makes the piece known to the scene's prefab lookup.
        public static void Register(ZNetScene scene)
        {
            GameObject p = Ensure();
            // If the build fails, the scene is left untouched.
            if (p == null) return;
            // The Contains check keeps a repeated Awake from adding the prefab twice.
            if (!scene.m_prefabs.Contains(p)) scene.m_prefabs.Add(p);
            // The indexer overwrites any existing entry under Hash rather than throwing on a
            // duplicate.
            if (Named?.GetValue(scene) is Dictionary<int, GameObject> named) named[Hash] = p;
            AddToHammer();
        }

        // Adds the piece to the hammer's build table.
        public static void AddToHammer()
        {
            // Needs both the built prefab and a live ObjectDB. Called from both the ZNetScene and
            // ObjectDB postfixes, the call made once both exist does the work.
            if (prefab == null || ObjectDB.instance == null) return;
            GameObject hammer = ObjectDB.instance.GetItemPrefab("Hammer");
            // Any missing link in the hammer → ItemDrop → build-table chain yields null, and
            // nothing is added.
            PieceTable table = hammer == null ? null : hammer.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_buildPieces;
            // The Contains check keeps repeated calls from listing the piece twice.
            if (table != null && !table.m_pieces.Contains(prefab)) table.m_pieces.Add(prefab);
        }
    }

    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    internal static class RegisterHousing
    {
        /// <summary>
        /// Runs after the scene's own prefab setup, so the vanilla portal is available to clone.
        /// </summary>
        private static void Postfix(ZNetScene __instance) => HousingPiece.Register(__instance);
    }

    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    internal static class HammerNeedsHousing
    {
        /// <summary>
        /// Covers the case where the build happened before ObjectDB existed; AddToHammer itself
        /// skips when the prefab is not built yet.
        /// </summary>
        private static void Postfix() => HousingPiece.AddToHammer();
    }

    // Counts the housing piece among the game's portal prefabs.
    [HarmonyPatch(typeof(Game), "Awake")]
    internal static class HousingIsAPortal
    {
        private static void Postfix(Game __instance)
        {
            // Adds the hash only once, even if Game.Awake runs again.
            if (!__instance.PortalPrefabHash.Contains(HousingPiece.Hash)) __instance.PortalPrefabHash.Add(HousingPiece.Hash);
        }
    }
}
