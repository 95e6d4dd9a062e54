// Stand-in for the Unity engine's asset bundles: plain, lets the plug-in run; not the engine.
// A stand-in bundle is a text file: the first line "WGBUNDLE 1", then one asset a line,
// "mesh <Name>" or "material <Name> <ShaderName>"; lines starting with '#' are comments.
// A mesh loads as a unit quad, a material with Shader.Find(<ShaderName>).
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    public class AssetBundle : Object
    {
        // Files of bundles that are loaded: the engine refuses to load one twice.
        private static readonly HashSet<string> s_Loaded = new HashSet<string>(StringComparer.Ordinal);
        private readonly Dictionary<string, string[]> m_Assets = new Dictionary<string, string[]>(StringComparer.Ordinal);
        private readonly List<Object> m_LoadedObjects = new List<Object>();
        private string m_Path;

        private AssetBundle()
        {
        }

        // Null when the file is missing, is not a bundle, or is already loaded.
        public static AssetBundle LoadFromFile(string path)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
            string full = Path.GetFullPath(path);
            if (s_Loaded.Contains(full)) return null;
            string[] lines;
            try
            {
                lines = File.ReadAllLines(full);
            }
            catch (IOException)
            {
                return null;
            }
            if (lines.Length == 0 || lines[0].Trim() != "WGBUNDLE 1") return null;
            AssetBundle bundle = new AssetBundle { m_Path = full, name = Path.GetFileNameWithoutExtension(full) };
            for (int i = 1; i < lines.Length; i++)
            {
                string line = lines[i].Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                string[] parts = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                bool mesh = parts[0] == "mesh" && parts.Length == 2;
                bool material = parts[0] == "material" && parts.Length == 3;
                if (!mesh && !material) return null;
                bundle.m_Assets[parts[1]] = parts;
            }
            s_Loaded.Add(full);
            return bundle;
        }

        // A new Mesh or Material of that name, or null when the bundle has no such asset of
        // that kind (or has been unloaded).
        public T LoadAsset<T>(string name) where T : Object
        {
            if (m_Path == null || name == null || !m_Assets.TryGetValue(name, out string[] parts)) return null;
            if (parts[0] == "mesh" && typeof(T).IsAssignableFrom(typeof(Mesh)))
            {
                Mesh m = new Mesh { name = name };
                m.vertices = new[] { new Vector3(-0.5f, -0.5f, 0f), new Vector3(0.5f, -0.5f, 0f),
                    new Vector3(-0.5f, 0.5f, 0f), new Vector3(0.5f, 0.5f, 0f) };
                m.uv = new[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f) };
                m.triangles = new[] { 0, 2, 1, 2, 3, 1 };
                m.RecalculateBounds();
                m_LoadedObjects.Add(m);
                return (T)(Object)m;
            }
            if (parts[0] == "material" && typeof(T).IsAssignableFrom(typeof(Material)))
            {
                Material mat = new Material(Shader.Find(parts[2]));
                mat.name = name;
                m_LoadedObjects.Add(mat);
                return (T)(Object)mat;
            }
            return null;
        }

        // Frees the bundle; with true the assets loaded from it are destroyed too, with false
        // they stay usable.
        public void Unload(bool unloadAllLoadedObjects)
        {
            if (m_Path == null) return;
            if (unloadAllLoadedObjects)
            {
                foreach (Object o in m_LoadedObjects) DestroyImmediate(o);
            }
            m_LoadedObjects.Clear();
            s_Loaded.Remove(m_Path);
            m_Path = null;
            m_Assets.Clear();
        }
    }
}
