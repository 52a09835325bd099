// Stand-in of Valheim's world (water, ground, biomes, ships, spawn lists) for the Coastal Fishing mod: not the real game.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public enum LiquidType { Water, Tar, All = 10 }

public static class Floating
{
    /// <summary>The sea's surface where the ground lies below it; -10000 on land, as where the game has no water volume.</summary>
    public static float GetLiquidLevel(Vector3 p, float waveFactor = 1f, LiquidType type = LiquidType.Water)
    {
        // waveFactor and type are both ignored here, so the surface is flat and tar reads as
        // water, where the game's water volumes add wave height scaled by waveFactor.
        var zs = ZoneSystem.instance;
        if (zs == null) return -10000f;
        return !ZoneSystem.TerrainHeight(p, out var ground) || ground < zs.m_waterLevel ? zs.m_waterLevel : -10000f;
    }
}

public class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome { None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512 }

    [Flags]
    public enum BiomeArea { Edge = 1, Median = 2, Everything = 3 }

    public float GetOceanDepth(Vector3 p) =>
        ZoneSystem.TerrainHeight(p, out var ground) ? Mathf.Max(0f, ZoneSystem.instance.m_waterLevel - ground) : 0f;
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public float m_waterLevel = 30f;
    /// <summary>Stand-in only: where the land ends; east of it (greater x) is Ocean.</summary>
    public float m_oceanFromX = 12f;
    private readonly HashSet<string> m_globalKeys = new();
    private Heightmap m_heightmap;

    private void Awake()
    {
        instance = this;
        m_heightmap = gameObject.AddComponent<Heightmap>();
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    public bool GetGlobalKey(string name) => m_globalKeys.Contains(name);

    public Heightmap.Biome GetBiome(Vector3 p) => p.x >= m_oceanFromX ? Heightmap.Biome.Ocean : Heightmap.Biome.Meadows;

    public bool GetGroundData(ref Vector3 p, out Vector3 normal, out Heightmap.Biome biome, out Heightmap.BiomeArea biomeArea, out Heightmap hmap)
    {
        // The normal is always up and the area always Median, and true comes back even where no
        // terrain is hit, where the game reads these from the heightmap at the point.
        normal = Vector3.up;
        biome = GetBiome(p);
        biomeArea = Heightmap.BiomeArea.Median;
        hmap = m_heightmap;
        if (TerrainHeight(p, out var y)) p.y = y;
        return true;
    }

    internal static bool TerrainHeight(Vector3 p, out float y) => Cast(p.x, 2000f, p.z, LayerMask.GetMask("terrain"), out y);

    /// <summary>What a walker stands on below the point: terrain, decks and pieces.</summary>
    internal static bool GroundHeight(Vector3 p, out float y) =>
        Cast(p.x, p.y + 0.5f, p.z, LayerMask.GetMask("terrain", "vehicle", "piece", "Default", "static_solid"), out y);

    private static bool Cast(float x, float top, float z, int mask, out float y)
    {
        y = 0f;
        if (!Physics.Raycast(new Vector3(x, top, z), Vector3.down, out var hit, 4000f, mask, QueryTriggerInteraction.Ignore)) return false;
        y = hit.point.y;
        return true;
    }
}

/// <summary>A boat. Its speed comes from how it moved in the last frame; players standing on it ride along.</summary>
public class Ship : MonoBehaviour
{
    private Vector3 m_lastPos;
    private Quaternion m_lastRot;
    private float m_speed;
    private readonly List<Player> m_onboard = new();

    private void Awake() { m_lastPos = transform.position; m_lastRot = transform.rotation; }

    private void Update()
    {
        var delta = Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one) *
                    Matrix4x4.TRS(m_lastPos, m_lastRot, Vector3.one).inverse;
        float dt = Time.deltaTime;
        m_speed = dt > 0f ? Vector3.Dot(transform.position - m_lastPos, transform.forward) / dt : 0f;
        if (transform.position != m_lastPos || transform.rotation != m_lastRot)
            foreach (var p in m_onboard.Where(p => p != null))
            {
                p.transform.position = delta.MultiplyPoint3x4(p.transform.position);
                p.SetLookDir(delta.MultiplyVector(p.transform.forward));
            }
        m_lastPos = transform.position;
        m_lastRot = transform.rotation;
        m_onboard.Clear();
        m_onboard.AddRange(Player.GetAllPlayers().Where(p => p.GetStandingOnShip() == this));
    }

    public float GetSpeed() => m_speed;
    public bool IsPlayerInBoat(Player player) => player != null && player.GetStandingOnShip() == this;
}

public class Fish : MonoBehaviour
{
    public GameObject m_pickupItem;
}

public class SpawnSystem : MonoBehaviour
{
    private static readonly List<SpawnSystem> m_instances = new();
    public List<SpawnSystemList> m_spawnLists = new();

    /// <summary>
    /// Only adds itself to the list: nothing in this stub ever spawns from the spawn lists, where
    /// the game's spawn system spawns creatures from them over time.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() => m_instances.Add(this);

    private void OnDestroy() => m_instances.Remove(this);

    [Serializable]
    public class SpawnData
    {
        public string m_name = "";
        public bool m_enabled = true;
        public GameObject m_prefab;
        public Heightmap.Biome m_biome;
        public Heightmap.BiomeArea m_biomeArea = Heightmap.BiomeArea.Everything;
        public int m_maxSpawned = 1;
        public float m_spawnInterval = 4f;
        public float m_spawnChance = 100f;
        public float m_spawnDistance = 10f;
        public int m_groupSizeMin = 1;
        public int m_groupSizeMax = 1;
        public float m_groupRadius = 3f;
        public bool m_spawnAtDay = true;
        public bool m_spawnAtNight = true;
        public float m_minAltitude = -1000f;
        public float m_maxAltitude = 1000f;
        public float m_maxTilt = 35f;
        public bool m_inForest = true;
        public bool m_outsideForest = true;
        public float m_minOceanDepth;
        public float m_maxOceanDepth;
        public bool m_huntPlayer;
        public float m_groundOffset = 0.5f;
        public int m_minLevel = 1;
        public int m_maxLevel = 1;
        public string m_requiredGlobalKey = "";
    }
}

public class SpawnSystemList : MonoBehaviour
{
    public List<SpawnSystem.SpawnData> m_spawners = new();
}
