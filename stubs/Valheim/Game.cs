// Stand-in of the game's content, world and start for the Coastal Fishing mod: not the real game.
// The prefabs the mod looks up by name carry only the parts it reads; the world is a coast of box colliders.
// StartGame, SpawnPlayer, ResetScene and Get (a prefab by name) are stand-in only: the host calls them where Valheim
// loads, spawns and looks up.
using System.Collections.Generic;
using UnityEngine;

public class Game : MonoBehaviour
{
    private static Transform s_assets;
    private static readonly List<GameObject> s_items = new();
    private static readonly List<GameObject> s_prefabs = new();
    private static SpawnSystemList s_fishSpawns;
    private static long s_nextPlayerID;

    /// <summary>Starts the game as Valheim does: ZNetScene and ObjectDB wake in one scene, then the world and its
    /// SpawnSystem, then the console.</summary>
    public static void StartGame()
    {
        BuildContent();
        var main = new GameObject("_GameMain");
        main.SetActive(false);
        main.AddComponent<ZNet>();
        main.AddComponent<ZNetScene>().m_prefabs = new List<GameObject>(s_prefabs);
        main.AddComponent<ObjectDB>().m_items = new List<GameObject>(s_items);
        main.AddComponent<ZoneSystem>();
        foreach (var t in new[] { typeof(MessageHud), typeof(Hud), typeof(InventoryGui), typeof(DamageText), typeof(Console) })
            main.AddComponent(t);
        main.SetActive(true);
        new GameObject("GameCamera").AddComponent<GameCamera>().transform.position = new Vector3(0f, 40f, 0f);

        // The coast: land (Meadows) west of x = 0, a beach to x = 12, shallows 3 m deep to x = 20, a shelf 5 m deep to
        // x = 30, then the sea 20 m deep.
        Terrain("land", new Vector3(-250f, 24f, 0f), new Vector3(500f, 20f, 1000f));
        Terrain("beach", new Vector3(6f, 21f, 0f), new Vector3(12f, 20f, 1000f));
        Terrain("shallows", new Vector3(16f, 17f, 0f), new Vector3(8f, 20f, 1000f));
        Terrain("shelf", new Vector3(25f, 15f, 0f), new Vector3(10f, 20f, 1000f));
        Terrain("seabed", new Vector3(515f, 0f, 0f), new Vector3(970f, 20f, 1000f));
        Instantiate(Get("Karve"), new Vector3(100f, 30f, 0f), Quaternion.identity);
        Instantiate(Get("Cart"), new Vector3(-5f, 34.5f, 5f), Quaternion.identity);

        var spawns = new GameObject("_Spawns");
        spawns.SetActive(false);
        spawns.AddComponent<SpawnSystem>().m_spawnLists.Add(s_fishSpawns);
        spawns.SetActive(true);
        Terminal.InitTerminal();
    }

    /// <summary>Spawns the local player's character at a spot, with the camera at its eyes looking ahead.</summary>
    public static Player SpawnPlayer(Vector3 position)
    {
        ZNetView.m_initZDO = null;
        var player = Instantiate(Get("Player"), position, Quaternion.identity).GetComponent<Player>();
        var zdo = player.GetComponent<ZNetView>().GetZDO();
        zdo.Set("playerID", ++s_nextPlayerID);
        zdo.Set("playerName", "Player" + s_nextPlayerID);
        Player.m_localPlayer = player;
        GameCamera.instance.transform.SetPositionAndRotation(position + Vector3.up * 1.6f, Quaternion.identity);
        return player;
    }

    /// <summary>Loads an empty scene, as between two games: only what DontDestroyOnLoad kept stays.</summary>
    public static void ResetScene()
    {
        Scene.Reset();
        ZInput.ReleaseAll();
    }

    /// <summary>
    /// Finds a prefab by its exact name among those built in this file and gives null for any other
    /// name, even one the game itself defines.
    /// </summary>
    public static GameObject Get(string name) => s_prefabs.Find(p => p.name == name);

    private static void Terrain(string name, Vector3 center, Vector3 size)
    {
        var go = new GameObject(name) { layer = LayerMask.NameToLayer("terrain") };
        go.transform.position = center;
        go.AddComponent<BoxCollider>().size = size;
    }

    // ---- content -----------------------------------------------------------------------------

    private static void BuildContent()
    {
        // Content is built only once per process. It sits under an inactive holder that
        // DontDestroyOnLoad keeps through ResetScene, so each later StartGame reuses the same
        // prefab objects. Valheim, by contrast, loads its prefabs as assets.
        if (s_assets != null) return;
        var holder = new GameObject("_GameAssets");
        holder.SetActive(false);
        DontDestroyOnLoad(holder);
        s_assets = holder.transform;

        foreach (var (name, display, stack) in new[] { ("Wood", "Wood", 50), ("Flint", "Flint", 50), ("Thistle", "Thistle", 50),
                     ("Raspberry", "Raspberries", 50), ("BronzeNails", "Bronze nails", 100), ("FishRaw", "Raw fish", 20),
                     ("FishCooked", "Cooked fish", 20), ("Entrails", "Entrails", 50), ("RawMeat", "Boar meat", 50) })
            Item(name, display, stack, name == "FishCooked" ? ItemDrop.ItemData.ItemType.Consumable : ItemDrop.ItemData.ItemType.Material);

        var spear = Item("SpearFlint", "Flint spear", 1, ItemDrop.ItemData.ItemType.OneHandedWeapon);
        var attach = Child(spear, "attach", new Vector3(0f, 0f, 0.1f));
        Mesh(Child(attach, "spear", Vector3.zero), new Vector3(0.05f, 0.05f, 1.8f));

        var table = NewPrefab("_HammerPieceTable").AddComponent<PieceTable>();
        var hammer = Item("Hammer", "Hammer", 1, ItemDrop.ItemData.ItemType.Tool);
        hammer.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = table;

        foreach (var name in new[] { "piece_workbench", "forge", "piece_cauldron" })
            Piece(name).AddComponent<CraftingStation>().m_name = "$" + name;
        foreach (var name in new[] { "piece_cookingstation", "piece_cookingstation_iron" })
            Piece(name).AddComponent<CookingStation>();
        var chest = Piece("piece_chest_wood").AddComponent<Container>();
        chest.m_name = "Chest";
        chest.m_bkg = Sprite.Create(new Texture2D(1, 1), new Rect(0, 0, 1, 1), new Vector2(0.5f, 0.5f));
        chest.m_openEffects.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = NewPrefab("sfx_chest_open") } };
        chest.m_closeEffects.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = NewPrefab("sfx_chest_close") } };
        Piece("piece_table");

        var hare = Creature("Hare", "Hare", Character.Faction.AnimalsVeg);
        hare.AddComponent<AnimalAI>();
        var neck = Creature("Neck", "Neck", Character.Faction.ForestMonsters);
        neck.AddComponent<MonsterAI>();
        var ragdoll = NewPrefab("Neck_ragdoll");
        ragdoll.AddComponent<Ragdoll>();
        var c = neck.GetComponent<Character>();
        c.m_hitEffects.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = NewPrefab("vfx_HitSparks") } };
        c.m_deathEffects.m_effectPrefabs = new[]
        {
            new EffectList.EffectData { m_prefab = NewPrefab("vfx_neck_death") }, new EffectList.EffectData { m_prefab = ragdoll }
        };

        // A fish the game spawns in the sea and one it spawns in Meadows waters.
        s_fishSpawns = NewPrefab("_FishSpawns").AddComponent<SpawnSystemList>();
        FishSpawn(Fish("Fish3", "Mackerel"), Heightmap.Biome.Ocean, -1000f, -5f, 10f, 1000f);
        FishSpawn(Fish("Fish1", "Perch"), Heightmap.Biome.Meadows, -1000f, -1f, 0f, 0f);

        BuildPlayer();
        BuildKarve();
        BuildCart();
    }

    private static GameObject NewPrefab(string name, string layer = "Default")
    {
        var go = new GameObject(name) { layer = LayerMask.NameToLayer(layer) };
        go.transform.SetParent(s_assets, false);
        s_prefabs.Add(go);
        return go;
    }

    private static GameObject Child(GameObject parent, string name, Vector3 localPosition)
    {
        var go = new GameObject(name) { layer = parent.layer };
        go.transform.SetParent(parent.transform, false);
        go.transform.localPosition = localPosition;
        return go;
    }

    private static void Mesh(GameObject go, Vector3 size)
    {
        go.AddComponent<MeshFilter>().sharedMesh = new Mesh { bounds = new Bounds(Vector3.zero, size) };
        go.AddComponent<MeshRenderer>();
    }

    private static GameObject Item(string name, string display, int stack, ItemDrop.ItemData.ItemType type)
    {
        var go = NewPrefab(name, "item");
        go.AddComponent<ZNetView>();
        go.AddComponent<BoxCollider>().size = new Vector3(0.3f, 0.2f, 0.3f);
        Mesh(Child(go, "model", Vector3.zero), new Vector3(0.3f, 0.2f, 0.3f));
        var shared = go.AddComponent<ItemDrop>().m_itemData.m_shared;
        shared.m_name = "$item_" + name.ToLowerInvariant();
        shared.m_description = display;
        shared.m_maxStackSize = stack;
        shared.m_itemType = type;
        shared.m_icons = new[] { Sprite.Create(new Texture2D(64, 64), new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f)) };
        Localization.instance.AddWord("item_" + name.ToLowerInvariant(), display);
        s_items.Add(go);
        return go;
    }

    private static GameObject Fish(string name, string display)
    {
        var go = Item(name, display, 1, ItemDrop.ItemData.ItemType.Fish);
        go.AddComponent<Fish>();
        return go;
    }

    private static void FishSpawn(GameObject fish, Heightmap.Biome biome, float minAltitude, float maxAltitude, float minDepth, float maxDepth) =>
        s_fishSpawns.m_spawners.Add(new SpawnSystem.SpawnData
        {
            m_name = fish.name, m_prefab = fish, m_biome = biome, m_minAltitude = minAltitude, m_maxAltitude = maxAltitude,
            m_minOceanDepth = minDepth, m_maxOceanDepth = maxDepth
        });

    private static GameObject Piece(string name)
    {
        var go = NewPrefab(name, "piece");
        go.AddComponent<ZNetView>();
        go.AddComponent<BoxCollider>().size = new Vector3(2f, 1f, 1f);
        Mesh(Child(go, "model", new Vector3(0f, 0.5f, 0f)), new Vector3(2f, 1f, 1f));
        go.AddComponent<Piece>().m_name = "$" + name;
        return go;
    }

    private static GameObject Creature(string name, string display, Character.Faction faction)
    {
        var go = NewPrefab(name, "character");
        go.AddComponent<ZNetView>();
        var capsule = go.AddComponent<CapsuleCollider>();
        capsule.radius = 0.3f;
        capsule.height = 0.6f;
        capsule.center = new Vector3(0f, 0.3f, 0f);
        var visual = Child(go, "Visual", Vector3.zero);
        Mesh(visual, new Vector3(0.5f, 0.5f, 0.8f));
        visual.AddComponent<Animator>();
        var character = go.AddComponent<Character>();
        character.m_name = "$enemy_" + name.ToLowerInvariant();
        character.m_faction = faction;
        return go;
    }

    private static void BuildPlayer()
    {
        var go = NewPrefab("Player", "character");
        go.AddComponent<ZNetView>();
        var capsule = go.AddComponent<CapsuleCollider>();
        capsule.height = 1.8f;
        capsule.radius = 0.3f;
        capsule.center = new Vector3(0f, 0.9f, 0f);
        var visual = Child(go, "Visual", Vector3.zero);
        var animator = visual.AddComponent<Animator>();
        var hips = Child(visual, "Hips", new Vector3(0f, 1f, 0f));
        var spine = Child(hips, "Spine", new Vector3(0f, 0.15f, 0f));
        var chest = Child(spine, "Chest", new Vector3(0f, 0.15f, 0f));
        var left = Child(chest, "LeftHand", new Vector3(-0.3f, -0.3f, 0.3f));
        var right = Child(chest, "RightHand", new Vector3(0.3f, -0.3f, 0.3f));
        foreach (var (bone, t) in new[] { (HumanBodyBones.Hips, hips), (HumanBodyBones.Spine, spine), (HumanBodyBones.Chest, chest),
                     (HumanBodyBones.LeftHand, left), (HumanBodyBones.RightHand, right) })
            animator.SetBone(bone, t.transform);
        go.AddComponent<VisEquipment>().m_rightHand = right.transform;
        go.AddComponent<ZSyncAnimation>();
        go.AddComponent<Player>().m_faction = Character.Faction.Players;
    }

    // A Karve: a walkable deck 2.4 m wide and 8 m long, 0.6 m above the water.
    private static void BuildKarve()
    {
        var go = NewPrefab("Karve");
        go.AddComponent<ZNetView>();
        go.AddComponent<Ship>();
        var deck = Child(go, "deck", new Vector3(0f, 0.3f, 0f));
        deck.layer = LayerMask.NameToLayer("vehicle");
        deck.AddComponent<BoxCollider>().size = new Vector3(2.4f, 0.6f, 8f);
    }

    private static void BuildCart()
    {
        var go = NewPrefab("Cart", "vehicle");
        go.AddComponent<ZNetView>();
        go.AddComponent<BoxCollider>().size = new Vector3(1.5f, 1f, 2f);
        var box = Child(go, "Container", Vector3.zero).AddComponent<Container>();
        box.m_name = "Cart";
        box.m_width = 6;
        box.m_height = 3;
        go.AddComponent<Vagon>().m_container = box;
    }
}
