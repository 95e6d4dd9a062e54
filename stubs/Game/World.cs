// Stand-ins for the game's world: the day clock, the biomes and the zones. Plain, lets the
// plug-in run; not the game. The ground is flat and the biome follows the distance from the
// centre of the world.
using System;
using System.Collections.Generic;
using UnityEngine;

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;

    // Seconds in one whole day.
    private float m_dayLengthSec = 1200f;
    // The day fraction at game time 0.
    private float m_startFraction = 0.35f;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    // 0 at midnight, 0.5 at midday.
    public float GetDayFraction()
    {
        float f = m_startFraction + Time.time / m_dayLengthSec;
        return f - Mathf.Floor(f);
    }

    // Stand-in only: sets the clock to this fraction of the day; it runs on from there.
    public void SetDayFraction(float fraction)
    {
        m_startFraction = fraction - Time.time / m_dayLengthSec;
    }
}

public class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome
    {
        None = 0,
        Meadows = 1,
        Swamp = 2,
        Mountain = 4,
        BlackForest = 8,
        Plains = 16,
        AshLands = 32,
        DeepNorth = 64,
        Ocean = 256,
        Mistlands = 512,
    }
}

public class WorldGenerator
{
    public static WorldGenerator instance { get; private set; }

    // The world's rim: the sea beyond it.
    private const float WorldRadius = 10000f;

    internal WorldGenerator()
    {
        instance = this;
    }

    internal static void ResetInstance()
    {
        instance = null;
    }

    // Rings around the centre, the far north and south at the edge, the sea beyond the rim.
    public Heightmap.Biome GetBiome(Vector3 point)
    {
        float d = new Vector2(point.x, point.z).magnitude;
        if (d > WorldRadius) return Heightmap.Biome.Ocean;
        if (d > 7000f) return point.z >= 0f ? Heightmap.Biome.DeepNorth : Heightmap.Biome.AshLands;
        if (d < 1000f) return Heightmap.Biome.Meadows;
        if (d < 2000f) return Heightmap.Biome.BlackForest;
        if (d < 3000f) return Heightmap.Biome.Swamp;
        if (d < 4000f) return Heightmap.Biome.Mountain;
        if (d < 5000f) return Heightmap.Biome.Plains;
        return Heightmap.Biome.Mistlands;
    }
}

public static class BiomeSector
{
    // The biome's localization token, e.g. "$biome_meadows".
    public static string GetBiomeName(Heightmap.Biome biome)
    {
        return "$biome_" + biome.ToString().ToLowerInvariant();
    }
}

public enum GlobalKeys
{
    PortalCantTravel,
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;

    // The world's global keys, kept in lower case.
    private readonly HashSet<string> m_globalKeys = new HashSet<string>();

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public bool GetGlobalKey(GlobalKeys key)
    {
        return GetGlobalKey(key.ToString());
    }

    public bool GetGlobalKey(string name)
    {
        return m_globalKeys.Contains(name.ToLowerInvariant());
    }

    public void SetGlobalKey(string name)
    {
        m_globalKeys.Add(name.ToLowerInvariant());
    }

    // Flat ground everywhere.
    public float GetSolidHeight(Vector3 p)
    {
        return 0f;
    }
}
