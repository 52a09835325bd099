/*
 * Checks what the plugin registers at game start: the MF_ items, each with its own shared data,
 * plus recipes and their stations and the prep table on the Hammer. It also checks fillet
 * conversions on both cooking stations and network prefabs, each registered once. Further cases
 * cover a copied database, a database without Wood, a recipe with a missing ingredient and a
 * restart in a new scene.
 */
using System.Collections.Generic;
using System.Linq;
using IxleLio;
using UnityEngine;
using Xunit;

namespace CoastalFishing.Tests
{
    public class RegistrationTests : HostTest
    {
        private static ItemDrop.ItemData.SharedData Shared(string name) =>
            ObjectDB.instance.GetItemPrefab(name).GetComponent<ItemDrop>().m_itemData.m_shared;

        [Fact]
        public void GameStartRegistersItemsRecipesPiecesAndPrefabs()
        {
            var db = ObjectDB.instance;
            var mod = db.m_items.Where(i => i.name.StartsWith("MF_")).ToList();
            Assert.Equal(29, mod.Count);
            // Each mod item has distinct shared data, none of it Wood's, and Wood's name, stack
            // size and icon are checked unchanged.
            Assert.Equal(29, mod.Select(i => i.GetComponent<ItemDrop>().m_itemData.m_shared).Distinct().Count());
            Assert.DoesNotContain(Shared("Wood"), mod.Select(i => i.GetComponent<ItemDrop>().m_itemData.m_shared));
            Assert.Equal(("$item_wood", 50, ""), (Shared("Wood").m_name, Shared("Wood").m_maxStackSize, Shared("Wood").m_icons[0].name));

            var pot = Shared("MF_LobsterPot");
            Assert.Equal(("Lobster pot", 1, 10f, "Icon_LobsterPot"), (pot.m_name, pot.m_maxStackSize, pot.m_weight, pot.m_icons[0].name));
            Assert.StartsWith("Too big for your pack", pot.m_description);
            var lobster = Shared("MF_Lobster_Boiled");
            Assert.Equal((75f, 50f, 1200f, 2f), (lobster.m_food, lobster.m_foodStamina, lobster.m_foodBurnTime, lobster.m_foodRegen));
            Assert.Equal(ItemDrop.ItemData.ItemType.OneHandedWeapon, Shared("MF_BoatHook").m_itemType);

            Assert.Equal(9, db.m_recipes.Count(r => r.name.StartsWith("Recipe_MF_")));
            // Renders a recipe as amount, item, station and ingredients, so that one string
            // comparison checks all of them.
            string Describe(string name)
            {
                var r = db.m_recipes.Single(x => x.name == name);
                return $"{r.m_amount} {r.m_item.name} at {r.m_craftingStation.name}: " +
                       string.Join(", ", r.m_resources.Select(q => $"{q.m_amount} {q.m_resItem.name}"));
            }
            Assert.Equal("1 MF_LobsterPot at piece_workbench: 10 Wood, 5 Thistle, 1 MF_FishingBuoy", Describe("Recipe_MF_LobsterPot"));
            Assert.Equal("1 MF_BoatHook at forge: 2 Wood, 1 BronzeNails", Describe("Recipe_MF_BoatHook"));
            Assert.Equal("3 MF_Lobster_Boiled at piece_cauldron: 1 MF_Lobster_T3", Describe("Recipe_MF_Lobster_Boiled_T3"));
            Assert.Equal("2 MF_CrabToes_Cooked at piece_cauldron: 2 MF_CrabToes_Raw", Describe("Recipe_MF_CrabToes_Cooked"));

            var table = Shared("Hammer").m_buildPieces.m_pieces.Single(p => p.name == "MF_PrepTable").GetComponent<Piece>();
            Assert.Equal("piece_workbench", table.m_craftingStation.name);
            Assert.Equal("8 Wood, 2 Flint", string.Join(", ", table.m_resources.Select(q => $"{q.m_amount} {q.m_resItem.name}")));

            foreach (var station in new[] { "piece_cookingstation", "piece_cookingstation_iron" })
            {
                var conversions = ZNetScene.instance.GetPrefab(station).GetComponent<CookingStation>().m_conversion;
                // Conversions must follow Ids.FishSpecies in order, each fillet becoming its
                // roasted form with a cook time of 25.
                Assert.Equal(Ids.FishSpecies.Select(s => $"MF_{s}_Fillet>MF_{s}_Roasted:25"),
                    conversions.Select(c => $"{c.m_from.name}>{c.m_to.name}:{c.m_cookTime}"));
            }

            var names = ZNetScene.instance.m_prefabs.Select(p => p.name).ToList();
            // Every mod item plus the gear, table and creature prefabs must appear exactly once in
            // ZNetScene.
            foreach (var n in mod.Select(m => m.name).Concat(new[] { "MF_LobsterPotGear", "MF_GillNetGear", "MF_FishBoxGear",
                         "MF_BoatHookGear", "MF_PrepTable", "MF_CoastalCrab_Swarm", "MF_SeabedLobster_T3", "MF_SeabedCrab_T1" }))
                Assert.Single(names, n);
            Assert.True(LogIndex("ObjectDB: registered 29 items, 9 recipes.") >= 0);
            Assert.True(LogIndex("ZNetScene: registered 44 prefabs.") >= 0);
        }

        [Fact]
        public void OtherDatabasesAndRestartsAreHandledOnce()
        {
            // The menu's copy of the database gets the same items.
            var game = ObjectDB.instance;
            var menu = new GameObject("menu").AddComponent<ObjectDB>();
            menu.CopyOtherDB(game);
            Assert.NotNull(menu.GetItemPrefab("MF_GillNet"));

            // A database without Wood is not the game's: left as it is.
            var other = new GameObject("other");
            // The object is inactive while the component is added, so Unity runs its Awake only on
            // SetActive(true), after m_items is filled.
            other.SetActive(false);
            var empty = other.AddComponent<ObjectDB>();
            empty.m_items.Add(Game.Get("Flint"));
            other.SetActive(true);
            Assert.Single(empty.m_items);
            Assert.Empty(empty.m_recipes);

            // A recipe whose ingredient this database lacks is skipped with its warning.
            var partial = new GameObject("partial");
            partial.SetActive(false);
            var noThistle = partial.AddComponent<ObjectDB>();
            // Wood, Flint and Raspberry but no Thistle: the lobster pot recipe is dropped with a
            // log line, while the buoy recipe is still added.
            noThistle.m_items = new List<GameObject> { Game.Get("Wood"), Game.Get("Flint"), Game.Get("Raspberry") };
            partial.SetActive(true);
            Assert.True(LogIndex("Recipe Recipe_MF_LobsterPot skipped (ingredient 'Thistle' not found).") >= 0);
            Assert.DoesNotContain(noThistle.m_recipes, r => r.name == "Recipe_MF_LobsterPot");
            Assert.Contains(noThistle.m_recipes, r => r.name == "Recipe_MF_FishingBuoy");

            // Starting again in a new scene registers nothing twice.
            Game.ResetScene();
            Game.StartGame();
            Assert.Single(ObjectDB.instance.m_items, i => i.name == "MF_FishBox");
            Assert.Single(ObjectDB.instance.m_recipes, r => r.name == "Recipe_MF_FishBox");
            Assert.Single(Shared("Hammer").m_buildPieces.m_pieces, p => p.name == "MF_PrepTable");
            Assert.Single(ZNetScene.instance.m_prefabs, p => p.name == "MF_PrepTable");
            Assert.Equal(3, ZNetScene.instance.GetPrefab("piece_cookingstation").GetComponent<CookingStation>().m_conversion.Count);
        }
    }
}
