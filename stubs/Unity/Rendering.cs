// Stand-in for the Unity engine's cameras, lights, meshes, shaders and materials: plain, lets the
// plug-in run; not the engine. Nothing is drawn: a camera keeps its settings and renders nothing new.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum CameraClearFlags
    {
        Skybox = 1,
        SolidColor = 2
    }

    public enum LightType
    {
        Spot = 0,
        Directional = 1,
        Point = 2
    }

    public enum LightShadows
    {
        None = 0
    }

    public class Camera : Behaviour
    {
        private CameraClearFlags m_ClearFlags = CameraClearFlags.Skybox;
        private RenderTexture m_TargetTexture;
        private bool m_AllowMSAA = true;
        /// <summary>
        /// Until it is set, the aspect stays a fixed 16:9 here, while Unity works it out from the
        /// screen or target texture size.
        /// </summary>
        private float m_Aspect = 16f / 9f;
        private float m_Depth;
        private float m_FarClipPlane = 1000f;
        private float m_FieldOfView = 60f;
        private float m_NearClipPlane = 0.3f;
        private int m_CullingMask = -1;

        public CameraClearFlags clearFlags { get { return m_ClearFlags; } set { m_ClearFlags = value; } }
        public RenderTexture targetTexture { get { return m_TargetTexture; } set { m_TargetTexture = value; } }
        public bool allowMSAA { get { return m_AllowMSAA; } set { m_AllowMSAA = value; } }
        public float aspect { get { return m_Aspect; } set { m_Aspect = value; } }
        public float depth { get { return m_Depth; } set { m_Depth = value; } }
        public float farClipPlane { get { return m_FarClipPlane; } set { m_FarClipPlane = value; } }
        public float fieldOfView { get { return m_FieldOfView; } set { m_FieldOfView = value; } }
        public float nearClipPlane { get { return m_NearClipPlane; } set { m_NearClipPlane = value; } }
        public int cullingMask { get { return m_CullingMask; } set { m_CullingMask = value; } }

        // The first enabled camera, on an object active in the hierarchy, tagged "MainCamera".
        public static Camera main
        {
            get
            {
                foreach (Camera cam in Object.FindObjectsByType<Camera>(FindObjectsSortMode.None))
                {
                    if (cam != null && cam.isActiveAndEnabled && cam.gameObject.tag == "MainCamera") return cam;
                }
                return null;
            }
        }

        // Copies the other camera's settings, its pose and its layer, as the engine does.
        public void CopyFrom(Camera other)
        {
            m_ClearFlags = other.m_ClearFlags;
            m_TargetTexture = other.m_TargetTexture;
            m_AllowMSAA = other.m_AllowMSAA;
            m_Aspect = other.m_Aspect;
            m_Depth = other.m_Depth;
            m_FarClipPlane = other.m_FarClipPlane;
            m_FieldOfView = other.m_FieldOfView;
            m_NearClipPlane = other.m_NearClipPlane;
            m_CullingMask = other.m_CullingMask;
            transform.SetPositionAndRotation(other.transform.position, other.transform.rotation);
            gameObject.layer = other.gameObject.layer;
        }

        // Nothing is drawn: the target texture (if any) keeps the pixels it holds.
        public void Render()
        {
        }
    }

    public class Light : Behaviour
    {
        private Color m_Color = new Color(1f, 1f, 1f, 1f);
        private LightShadows m_Shadows = LightShadows.None;
        private LightType m_Type = LightType.Point;
        private float m_Intensity = 1f;
        private float m_Range = 10f;
        private int m_CullingMask = -1;

        public Color color { get { return m_Color; } set { m_Color = value; } }
        public LightShadows shadows { get { return m_Shadows; } set { m_Shadows = value; } }
        public LightType type { get { return m_Type; } set { m_Type = value; } }
        public float intensity { get { return m_Intensity; } set { m_Intensity = value; } }
        public float range { get { return m_Range; } set { m_Range = value; } }
        public int cullingMask { get { return m_CullingMask; } set { m_CullingMask = value; } }
    }

    public static class RenderSettings
    {
        // The scene's sun: the first enabled directional light active in the hierarchy.
        public static Light sun
        {
            get
            {
                foreach (Light l in Object.FindObjectsByType<Light>(FindObjectsSortMode.None))
                {
                    if (l != null && l.isActiveAndEnabled && l.type == LightType.Directional) return l;
                }
                return null;
            }
        }
    }

    public class Shader : Object
    {
        private Shader()
        {
        }

        // Every shader name is known here, and every shader runs.
        public bool isSupported { get { return true; } }

        public static Shader Find(string name)
        {
            // Any non-empty name gives a shader, and every call makes a new object, so two finds
            // of the same name do not compare equal; Unity gives null for a name no shader has and
            // returns the same loaded shader each time.
            if (string.IsNullOrEmpty(name)) return null;
            Shader s = new Shader();
            s.name = name;
            return s;
        }
    }

    // Holds its values by property name; a copy takes all of them.
    public class Material : Object
    {
        private Shader m_Shader;
        private readonly Dictionary<string, float> m_Floats = new Dictionary<string, float>();
        private readonly Dictionary<string, Color> m_Colors = new Dictionary<string, Color>();
        private readonly Dictionary<string, Texture> m_Textures = new Dictionary<string, Texture>();

        public Material(Shader shader)
        {
            m_Shader = shader;
            name = shader == null ? "" : shader.name;
        }

        public Material(Material source)
        {
            m_Shader = source.m_Shader;
            name = source.name;
            foreach (KeyValuePair<string, float> kv in source.m_Floats) m_Floats[kv.Key] = kv.Value;
            foreach (KeyValuePair<string, Color> kv in source.m_Colors) m_Colors[kv.Key] = kv.Value;
            foreach (KeyValuePair<string, Texture> kv in source.m_Textures) m_Textures[kv.Key] = kv.Value;
        }

        public Shader shader { get { return m_Shader; } set { m_Shader = value; } }
        public Color color { get { return GetColor("_Color"); } set { SetColor("_Color", value); } }

        public void SetFloat(string name, float value)
        {
            m_Floats[name] = value;
        }

        public float GetFloat(string name)
        {
            return m_Floats.TryGetValue(name, out float v) ? v : 0f;
        }

        public void SetColor(string name, Color value)
        {
            m_Colors[name] = value;
        }

        public Color GetColor(string name)
        {
            return m_Colors.TryGetValue(name, out Color c) ? c : new Color(0f, 0f, 0f, 0f);
        }

        public void SetTexture(string name, Texture value)
        {
            m_Textures[name] = value;
        }

        public Texture GetTexture(string name)
        {
            return m_Textures.TryGetValue(name, out Texture t) ? t : null;
        }

        // A property counts as present once a value of any kind has been given for it.
        public bool HasProperty(string name)
        {
            // Unity answers this from the shader's declared properties, so a property the shader
            // has but nobody has set yet counts as present there but not in this stub.
            return m_Floats.ContainsKey(name) || m_Colors.ContainsKey(name) || m_Textures.ContainsKey(name);
        }
    }

    public class Mesh : Object
    {
        private Vector3[] m_Vertices = new Vector3[0];
        private Vector2[] m_Uv = new Vector2[0];
        private int[] m_Triangles = new int[0];
        private Bounds m_Bounds;

        public Mesh()
        {
        }

        public Bounds bounds { get { return m_Bounds; } }
        public Vector2[] uv { get { return (Vector2[])m_Uv.Clone(); } set { m_Uv = value == null ? new Vector2[0] : (Vector2[])value.Clone(); } }
        public Vector3[] vertices { get { return (Vector3[])m_Vertices.Clone(); } set { m_Vertices = value == null ? new Vector3[0] : (Vector3[])value.Clone(); } }

        // Setting the triangles refits the bounds, as the engine does.
        public int[] triangles
        {
            get { return (int[])m_Triangles.Clone(); }
            set
            {
                int[] t = value == null ? new int[0] : (int[])value.Clone();
                foreach (int i in t)
                {
                    // An index past the vertex count throws here; Unity logs an error for such
                    // triangles instead of throwing.
                    if (i < 0 || i >= m_Vertices.Length)
                        throw new System.ArgumentException("Mesh.triangles: index " + i + " is out of the " + m_Vertices.Length + " vertices");
                }
                m_Triangles = t;
                RecalculateBounds();
            }
        }

        // The box around every vertex.
        public void RecalculateBounds()
        {
            if (m_Vertices.Length == 0)
            {
                m_Bounds = new Bounds(Vector3.zero, Vector3.zero);
                return;
            }
            float minX = float.MaxValue, minY = float.MaxValue, minZ = float.MaxValue;
            float maxX = float.MinValue, maxY = float.MinValue, maxZ = float.MinValue;
            foreach (Vector3 v in m_Vertices)
            {
                minX = System.Math.Min(minX, v.x); maxX = System.Math.Max(maxX, v.x);
                minY = System.Math.Min(minY, v.y); maxY = System.Math.Max(maxY, v.y);
                minZ = System.Math.Min(minZ, v.z); maxZ = System.Math.Max(maxZ, v.z);
            }
            m_Bounds = new Bounds(new Vector3((minX + maxX) / 2f, (minY + maxY) / 2f, (minZ + maxZ) / 2f),
                new Vector3(maxX - minX, maxY - minY, maxZ - minZ));
        }
    }

    public class MeshFilter : Component
    {
        private Mesh m_SharedMesh;

        public Mesh sharedMesh { get { return m_SharedMesh; } set { m_SharedMesh = value; } }
    }

    public class Renderer : Component
    {
        private Material m_SharedMaterial;
        private Rendering.ShadowCastingMode m_ShadowCastingMode = Rendering.ShadowCastingMode.On;
        private bool m_ReceiveShadows = true;

        public Material sharedMaterial { get { return m_SharedMaterial; } set { m_SharedMaterial = value; } }
        public Rendering.ShadowCastingMode shadowCastingMode { get { return m_ShadowCastingMode; } set { m_ShadowCastingMode = value; } }
        public bool receiveShadows { get { return m_ReceiveShadows; } set { m_ReceiveShadows = value; } }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class MeshCollider : Component
    {
        private Mesh m_SharedMesh;

        public Mesh sharedMesh { get { return m_SharedMesh; } set { m_SharedMesh = value; } }
    }

    public class BoxCollider : Component
    {
        private Vector3 m_Center;
        private Vector3 m_Size = new Vector3(1f, 1f, 1f);

        public Vector3 center { get { return m_Center; } set { m_Center = value; } }
        public Vector3 size { get { return m_Size; } set { m_Size = value; } }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode
    {
        Off = 0,
        On = 1
    }
}
