/*
 * Adds the mod's prefabs, items, recipes, cooking conversions and hammer piece to Valheim's
 * databases through Harmony patches. The ZNetScene.Awake prefix adds the networked prefabs by
 * name, then adds conversions to the cooking-station prefabs found in that same list. The
 * ObjectDB.Awake and CopyOtherDB postfixes both call RegisterObjectDB, which writes items into the
 * item list and both private lookup tables, then adds recipes and the hammer piece. Each step
 * checks first for an existing entry by name or hash, so repeated calls add nothing twice.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace IxleLio;

// All of the mod's content:
//   ZNetScene_Awake   -> networked prefabs + cooking-station conversions
//   ObjectDB_Awake/CopyOtherDB -> items, recipes, hammer piece
internal static class Registration
{
    // ObjectDB's item registry is private on Valheim's side; mod lists go in through it
    private static readonly AccessTools.FieldRef<ObjectDB, Dictionary<int, GameObject>> ItemByHash =
        AccessTools.FieldRefAccess<ObjectDB, Dictionary<int, GameObject>>("m_itemByHash");
    /// <summary>
    /// Adding to m_items alone would leave both of these lookup tables without the new items.
    /// </summary>
    private static readonly AccessTools.FieldRef<ObjectDB, Dictionary<ItemDrop.ItemData.SharedData, GameObject>> ItemByData =
        AccessTools.FieldRefAccess<ObjectDB, Dictionary<ItemDrop.ItemData.SharedData, GameObject>>("m_itemByData");

    private static void RegisterObjectDB(ObjectDB db)
    {
        // Databases with no items or no Wood prefab are skipped untouched.
        if (db.m_items.Count == 0 || db.GetItemPrefab("Wood") == null) return; // not a game database
        PrefabFactory.EnsureBuilt();

        var byHash = ItemByHash(db);
        var byData = ItemByData(db);
        int added = 0;
        foreach (var prefab in PrefabFactory.AllItems())
        {
            // A hash that is already present means the item was registered earlier, so it is left
            // as it is and not counted.
            int hash = Util.StableHash(prefab.name);
            if (byHash.ContainsKey(hash)) continue;
            db.m_items.Add(prefab);
            byHash[hash] = prefab;
            var drop = prefab.GetComponent<ItemDrop>();
            // This assumes every factory item carries an ItemDrop; an existing shared-data entry
            // is never overwritten.
            if (!byData.ContainsKey(drop!.m_itemData.m_shared)) byData[drop.m_itemData.m_shared] = prefab;
            added++;
        }

        // Recipes come after items because AddRecipe finds results and ingredients through
        // db.GetItemPrefab.
        int recipes = AddRecipes(db);
        AddPrepTableToHammer(db);
        Plugin.Log.LogInfo($"ObjectDB: registered {added} items, {recipes} recipes.");
    }

    private static int AddRecipes(ObjectDB db)
    {
        int n = 0;
        foreach (var def in ItemDefs.All)
        {
            if (def.Recipe == null) continue;
            if (AddRecipe(db, "Recipe_" + def.Name, def.Name, 1, def.Station, def.Recipe))
                n++;
        }

        // Cauldron dishes: a lobster of each tier boils into as many dishes as its tier
        for (int tier = 1; tier <= 3; tier++)
            if (AddRecipe(db, $"Recipe_{Ids.LobsterBoiled}_T{tier}", Ids.LobsterBoiled, tier, "piece_cauldron",
                    new[] { (Ids.Catch("Lobster", tier), 1) }))
                n++;
        // Two raw crab toes boil into two cooked ones.
        if (AddRecipe(db, "Recipe_" + Ids.CrabToesCooked, Ids.CrabToesCooked, 2, "piece_cauldron",
                new[] { (Ids.CrabToesRaw, 2) }))
            n++;
        return n;
    }

    /// <summary>
    /// Returns false, adding nothing, if the recipe name already exists or if the result, station
    /// or any ingredient is missing; true only once the recipe is added. The station also serves as
    /// the repair station, and m_recover is set on every ingredient.
    /// </summary>
    private static bool AddRecipe(ObjectDB db, string name, string result, int amount, string station,
        (string item, int amount)[] resources)
    {
        if (db.m_recipes.Exists(r => r != null && r.name == name)) return false;
        var resultDrop = db.GetItemPrefab(result)?.GetComponent<ItemDrop>();
        var stationPiece = Util.VanillaComponent<CraftingStation>(station);
        if (resultDrop == null || stationPiece == null)
        {
            Plugin.Log.LogWarning($"Recipe {name} skipped (result or station '{station}' not found).");
            return false;
        }
        var reqs = new List<Piece.Requirement>();
        foreach (var (item, amt) in resources)
        {
            var itemDrop = db.GetItemPrefab(item)?.GetComponent<ItemDrop>();
            if (itemDrop == null)
            {
                Plugin.Log.LogWarning($"Recipe {name} skipped (ingredient '{item}' not found).");
                return false;
            }
            reqs.Add(new Piece.Requirement { m_resItem = itemDrop, m_amount = amt, m_amountPerLevel = 0, m_recover = true });
        }
        var recipe = ScriptableObject.CreateInstance<Recipe>();
        recipe.name = name;
        recipe.m_item = resultDrop;
        recipe.m_amount = amount;
        recipe.m_enabled = true;
        recipe.m_craftingStation = stationPiece;
        recipe.m_repairStation = stationPiece;
        recipe.m_minStationLevel = 1;
        recipe.m_resources = reqs.ToArray();
        db.m_recipes.Add(recipe);
        return true;
    }

    private static void AddPrepTableToHammer(ObjectDB db)
    {
        var piece = PrefabFactory.Get(Ids.PrepTable);
        var build = db.GetItemPrefab("Hammer")?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_buildPieces;
        if (piece == null || build == null) return;
        // The piece is appended to the hammer's build list only if no piece with that name is
        // already there.
        if (!build.m_pieces.Exists(p => p != null && p.name == piece.name)) build.m_pieces.Add(piece);
    }

    [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Awake))]
    private static class ZNetSceneAwake
    {
        /// <summary>
        /// As a first-priority prefix, this puts the prefabs into m_prefabs before the original
        /// Awake runs.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        private static void Prefix(ZNetScene __instance)
        {
            PrefabFactory.EnsureBuilt();
            int added = 0;
            foreach (var prefab in PrefabFactory.AllNetworked())
            {
                if (__instance.m_prefabs.Exists(p => p != null && p.name == prefab.name)) continue;
                __instance.m_prefabs.Add(prefab);
                added++;
            }
            AddCookingConversions(__instance.m_prefabs);
            Plugin.Log.LogInfo($"ZNetScene: registered {added} prefabs.");
        }
    }

    [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.Awake))]
    private static class ObjectDBAwake
    {
        private static void Postfix(ObjectDB __instance) => RegisterObjectDB(__instance);
    }

    [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.CopyOtherDB))]
    private static class ObjectDBCopy
    {
        /// <summary>
        /// Databases filled by copying get the same registration as freshly awakened ones.
        /// </summary>
        private static void Postfix(ObjectDB __instance) => RegisterObjectDB(__instance);
    }

    // Cooking station: fillet -> roasted fillet, for every fish species.
    private static void AddCookingConversions(List<GameObject> prefabs)
    {
        foreach (string stationName in new[] { "piece_cookingstation", "piece_cookingstation_iron" })
        {
            var station = prefabs.Find(p => p != null && p.name == stationName)?.GetComponent<CookingStation>();
            // A station prefab that isn't in the list is skipped; the other station still gets its
            // conversions.
            if (station == null) continue;
            foreach (string species in Ids.FishSpecies)
                AddConversion(station, Ids.Fillet(species), Ids.Roasted(species), 25f);
        }
    }

    /// <summary>
    /// Does nothing if either prefab is missing or the station already converts an item with that
    /// name; the cook time passed in is 25 s.
    /// </summary>
    private static void AddConversion(CookingStation station, string from, string to, float time)
    {
        var fromDrop = PrefabFactory.Get(from)?.GetComponent<ItemDrop>();
        var toDrop = PrefabFactory.Get(to)?.GetComponent<ItemDrop>();
        if (fromDrop == null || toDrop == null) return;
        if (station.m_conversion.Exists(c => c.m_from != null && c.m_from.name == from)) return;
        station.m_conversion.Add(new CookingStation.ItemConversion { m_from = fromDrop, m_to = toDrop, m_cookTime = time });
    }
}
